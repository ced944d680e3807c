/*
 * Holds one door's sizes and options as public fields with defaults, and derives from them the
 * operation code, the groups that code falls into, a design key and a readable summary. Code uses
 * Operation when it is set and otherwise the leaf count. ToData and FromData both go through the
 * public fields by reflection, so a string written by one can be read back by the other. Derived
 * properties are not fields, so they are never stored and are always recomputed.
 */
using System;
using System.Linq;

namespace TormeTia.Revit.Services
{
    /// <summary>
    /// The sizes and options of one door, in millimetres.
    /// </summary>
    public sealed class DoorSizes
    {
        public double Width;
        public double Height;
        public double RoughWidth;
        public double RoughHeight;
        /// <summary>
        /// The layout subtracts this from half the wall thickness when it places a wall-hung leaf.
        /// </summary>
        public double LeafOffset;
        public bool Stop;
        public bool StopFlush;
        public double FrameDepth;
        public bool ArchitraveFront;
        public bool ArchitraveBack;
        public bool ArchitraveInside;
        public bool FlipFacing;
        public bool FlipHand;
        /// <summary>
        /// Zero or less lets the layout use twice the width plus 200; for example, a width of 900
        /// gives a track of 2000.
        /// </summary>
        public double TrackLength;
        /// <summary>
        /// Zero or less lets the layout derive the depth from the architrave offset, the leaf
        /// thickness and a further 20.
        /// </summary>
        public double TrackDepth;
        /// <summary>0 / 1 / 2 = opening, single leaf, double.</summary>
        public int Leaves = 1;
        public string Infill = "Solid";
        public double MarginSide = 100;
        public double MarginTop = 100;
        public double MarginBottom = 200;
        public int Columns = 1;
        public int Rows = 1;
        public double BarWidth = 40;
        public double StopWidth = 40;
        public double StopThickness = 15;
        public string FrameAlign = "Front";
        public double ArchitraveWidth = 60;
        public double ArchitraveThickness = 15;
        public double LeafThickness = 40;
        public string Handle = "Lever";
        public string HandleSides = "Both";
        public double HandleHeight = 900;
        public double HandleFromEdge = 60;
        public string Name = "";
        public bool HasFrame = true;
        /// <summary>The operation: SW1 / SW2 / SWU / OPN / the sliders / FD2 / FDM / PVO / PVC. Empty falls back to <see cref="Leaves"/>.</summary>
        public string Operation = "";
        /// <summary>SWU small leaf width (mm).</summary>
        public double SmallLeaf = 400;
        /// <summary>The small leaf glazing. 1x1 = plain.</summary>
        public int SmallColumns = 1;
        public int SmallRows = 1;
        public double SmallMarginSide = 100;
        public double SmallMarginTop = 100;
        public double SmallMarginBottom = 200;
        /// <summary>SLO track height ABOVE the opening (mm); 0 = 80.</summary>
        public double TrackHeight = 80;
        /// <summary>The operating code. Defaults to <see cref="Leaves"/>:
        /// 0 = OPN, 1 = SW1, 2 = SW2.</summary>
        public string Code => string.IsNullOrEmpty(Operation) ? (Leaves == 2 ? "SW2" : Leaves == 0 ? "OPN" : "SW1") : Operation;
        /// <summary>
        /// Covers both the in-wall and the in-front sliders, but not RLS, which SlidesInFront also
        /// counts.
        /// </summary>
        public bool Sliding => IsSliding(Code);
        public static bool IsSliding(string code) => code is "SL1" or "SLO" or "SO2" or "SLP" or "SP2" or "SL2" or "SL4";
        /// <summary>Sliding operations that run in FRONT of the wall.</summary>
        public static bool SlidesInFront(string code) => code is "SL1" or "SLO" or "SO2" or "RLS";
        /// <summary>Operations where the leaf swings on hinges.</summary>
        public static bool IsSwing(string code) => code is "SW1" or "SW2" or "SWU";
        /// <summary>
        /// Pocket doors, revolving doors and rolling doors all count as having fixed sizes.
        /// </summary>
        public bool Pocket => Code is "SLP" or "SP2";
        public bool FixedSizes => Pocket || Code is "RV3" or "RV4" or "RLS";
        /// <summary>How many leaves an operation code takes (0 for OPN).</summary>
        public static int LeavesOf(string code) => code switch { "OPN" => 0, "SL4" or "FDM" or "RV4" => 4, "RV3" => 3, "SW2" or "SWU" or "SL2" or "SO2" or "SP2" or "FD2" => 2, _ => 1 };
        /// <summary>
        /// Contains no width, height or other dimension, so doors that differ only in size share a
        /// key. The grid counts are written only for glass, so a solid door's key ignores Columns
        /// and Rows. The operation suffix is left off for SW1, SW2 and OPN because L already tells
        /// these apart.
        /// </summary>
        public string DesignKey =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "design:L{0};I{1};C{2};R{3};S{4}{5};A{6}{7}{8};H{9}{10};F{11}{12}",
                Leaves, Infill, Infill == "Glass" ? Columns : 0, Infill == "Glass" ? Rows : 0, Stop ? 1 : 0, StopFlush ? 1 : 0,
                ArchitraveFront ? 1 : 0, ArchitraveBack ? 1 : 0, ArchitraveInside ? 1 : 0,
                Leaves == 0 ? "None" : Handle, HandleSides, FrameAlign, HasFrame ? 1 : 0)
            + (Code is "SW1" or "SW2" or "OPN" ? "" : ";O" + Code)
            + (Code == "SWU" && Infill == "Glass" ? string.Format(System.Globalization.CultureInfo.InvariantCulture, ";c{0}x{1}", SmallColumns, SmallRows) : "")
            + (Code is "SLO" or "SO2" ? ";T2" : "");

        /// <summary>
        /// A semicolon inside a value becomes a comma, so splitting on ';' in FromData cannot cut
        /// the value in two.
        /// </summary>
        public string ToData() => string.Join(";", typeof(DoorSizes).GetFields().Select(f =>
            f.Name + "=" + System.Convert.ToString(f.GetValue(this), System.Globalization.CultureInfo.InvariantCulture).Replace(";", ",")));

        public static DoorSizes FromData(string data)
        {
            var s = new DoorSizes();
            // With null data the loop sees one empty part, so every field keeps its default.
            foreach (var part in (data ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                // Skips a part with no '=' and a part whose name before '=' is empty.
                if (eq <= 0) continue;
                // Unknown names are ignored, so data that holds extra or renamed fields still
                // loads.
                var f = typeof(DoorSizes).GetField(part[..eq]);
                if (f == null) continue;
                // Uses the invariant culture to match ToData. A value that cannot be parsed is
                // dropped and the field keeps its default, so "Width=abc" leaves Width at 0.
                try { f.SetValue(s, System.Convert.ChangeType((object)part[(eq + 1)..], f.FieldType, System.Globalization.CultureInfo.InvariantCulture)); }
                catch (FormatException) { }
            }
            return s;
        }

        /// <summary>The infill code: GL, FV or FL.</summary>
        public string InfillCode => Infill == "Glass" ? "GL" : (Infill == "Louver" ? "FV" : "FL");

        /// <summary>
        /// Sizes are printed with format "0" and so rounded to whole millimetres. SWU adds the
        /// small leaf, for example "SWU (small 400)".
        /// </summary>
        public override string ToString()
        {
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            return string.Format(ic,
                "'{11}' {17} {0:0} x {1:0} (rough {2:0} x {3:0}) mm, {4} leaf(s) {12:0} thick, {5}{6}, set back {7:0}, stop {8}, architraves {9}/{10}, handle {13} {14}, flip facing {15} hand {16}",
                Width, Height, RoughWidth, RoughHeight, Leaves, Infill,
                Infill == "Glass" ? string.Format(ic, " {0}x{1}", Columns, Rows) : "", LeafOffset,
                Stop ? "yes" : "no", ArchitraveFront ? "front" : "-", ArchitraveBack ? "back" : "-", Name, LeafThickness, Handle, HandleSides, FlipFacing, FlipHand,
                Code == "SWU" ? "SWU (small " + SmallLeaf.ToString("0", ic) + ")" : Code);
        }
    }
}
