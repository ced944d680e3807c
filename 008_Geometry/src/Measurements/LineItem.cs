/*
 * Plain data holders with public fields: LineItem and ItemGroup hold quantities, descriptions and
 * subtotals, while UnitSettings holds unit and display settings plus three helpers that read them.
 */
using System.Collections.Generic;

namespace Measurements
{
    public sealed class LineItem
    {
        public double Quantity;

        public bool IsIncluded;

        public string Description = "";
        public LineItem() { }
    }

    public sealed class ItemGroup
    {
        public double Subtotal;

        public string Title = "";
        public System.Collections.Generic.List<LineItem> Items = new System.Collections.Generic.List<LineItem>();
    }

    public sealed class UnitSettings
    {
        public const string TotalMode = "Total";

        public const string FixedMode = "Fixed";

        public int Start;

        public int Length;

        public double number;

        public int Decimals;

        public int Denominator;

        public string Label = "";

        public char DecimalSeparator = '.';

        public string Unit = "";

        public string SpaceBeforeUnit = "";

        public double unitScale = 1;

        public string Mode = "Fixed";

        public string UnitSystem = "metric";

        public string UnitSuffix = "";

        public string FeetSeparator = "-";

        public string FractionSeparator = " ";

        public double Step = 1;

        public bool IsImperial()
        {
            // Any UnitSystem other than exactly "metric", compared case-sensitively, counts as
            // imperial, so "Metric" or an empty string do too.
            return this.UnitSystem != "metric";
        }

        public int LayerNumber()
        {
            int layer;
            // Reads N from a Mode of the form "Layer:N" after the six-character prefix; "Layer:3"
            // gives 3, while "Layer:x", "Fixed" or "Total" give -1.
            return !this.Mode.StartsWith("Layer:", System.StringComparison.Ordinal) || !int.TryParse(this.Mode.Substring(6), out layer) ? -1 : layer;
        }

        public double Millimetres()
        {
            // Product of number and unitScale; number defaults to 0, so the result is 0
            // until it is set.
            return this.number * this.unitScale;
        }
    }
}
