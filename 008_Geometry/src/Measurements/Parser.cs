/*
 * Finds length values written in a group's title (feet-and-inches, inches, and metric numbers with
 * an optional mm, cm or m unit) and links each one to the group's subtotal or to one item's
 * quantity. Parse runs three regex passes in a fixed order: feet-inches, then inches, then metric.
 * Each pass skips text already claimed by an earlier one, and the segments end up sorted by start
 * offset. RenderTemplate, RenderWithValues and TryMatch walk Segments in that order and copy the
 * text between them, so segments must stay sorted and non-overlapping. JoinLabels and ApplyLabels
 * save and restore the per-segment modes, and a separate type reads JSON progress lines.
 */
namespace Measurements {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Text.RegularExpressions;
    
    public sealed class MeasurementText {
         public ItemGroup Source;
         public bool AlsoTryInches;
         public string Text = "";
         public List<UnitSettings> Segments = new List<UnitSettings>();
         /// <summary>
         /// Set by Parse through ChooseLayerIndex, or by ApplyLabels; -1 when the group has no
         /// items.
         /// </summary>
         public int SelectedLayer = -1;

         /// <summary>
         /// Number with '.' or ',' as decimal mark, optional whitespace, optional unit; the
         /// lookarounds stop it from starting or ending inside a longer number or word. Groups: 1
         /// number, 2 space, 3 unit.
         /// </summary>
         private static readonly Regex MetricMatches = new Regex(@"(?<![\d.,])(\d+(?:[.,]\d+)?)(\s?)(mm|cm|m)?(?![A-Za-z\d])", RegexOptions.Compiled);
         /// <summary>
         /// Groups: 1 feet, 2 feet/inch separator, 3 whole or decimal inches, 4 fraction separator,
         /// 5 and 6 fraction numerator and denominator; the whole inch part is optional, so a bare
         /// 5' also matches.
         /// </summary>
         private static readonly Regex FtInMatches = new Regex(@"(?<![\d.,])(\d+)'(?:(\s?-?\s?)(\d+(?:\.\d+)?)?(?:([ -])(\d+)/(\d+))?\s?(?:""|''))?", RegexOptions.Compiled);
         /// <summary>
         /// Either a whole or decimal value with an optional fraction (groups 1-4) or a bare
         /// fraction (groups 5-6), followed by optional space (7) and a unit of ", '' or "in" (8).
         /// </summary>
         private static readonly Regex InMatches = new Regex(@"(?<![\d.,/'])(?:(\d+(?:\.\d+)?)(?:([ -])(\d+)/(\d+))?|(\d+)/(\d+))(\s?)(""|''|in(?![A-Za-z]))", RegexOptions.Compiled);

         /// <summary>
         /// Subtotal and item quantities are compared in millimetres, since every segment value is
         /// turned into mm through its unitScale before matching. xTolerancePx is the minimum
         /// allowed absolute difference.
         /// </summary>
         public static MeasurementText Parse(ItemGroup context, double xTolerancePx = 0.6, bool alsoTryInches = false) {
             var parser = new MeasurementText {
                 Text = context.Title ?? "",
                 Source = context,
                 AlsoTryInches = alsoTryInches
             };
             var matches = FtInMatches.Matches(parser.Text).Cast<Match>()
					 .ToList();
		
             var protectedRanges = new List<(int s, int e)>();
				{
                     foreach (Match m in matches) { // [foot][', ][inch][fraction]['"]
						double wholeIn = m.Groups[3].Success ? double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)
							: 0;
						int den = m.Groups[6].Success ? int.Parse(m.Groups[6].Value, CultureInfo.InvariantCulture) : 0;
						// Without a fraction den stays 0, so group 5 is never parsed and the
						// fraction adds nothing.
						double fIn = den > 0 ? (double.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture) / den) : 0;
						int decimals = m.Groups[3].Value.Contains('.') ? m.Groups[3].Value.Length - m.Groups[3].Value.IndexOf('.') - 1 : 0;
                         
                         // Value is stored in total inches, e.g. 5' 6 1/2" gives 5*12 + 6 + 0.5 =
                         // 66.5 with Step 1/2; unitScale 25.4 turns it into mm.
                         parser.Segments.Add(new UnitSettings {
                             Start = m.Index, Length = m.Length, Label = m.Value, UnitSystem = "ftin",
                             number = (double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 12) + wholeIn + fIn,
                             unitScale = 25.4, Decimals = decimals, Denominator = den,
                             FeetSeparator = m.Groups[2].Success && m.Groups[3].Success ? m.Groups[2].Value : "-",
                             FractionSeparator = m.Groups[4].Success ? m.Groups[4].Value : " ",
                             Step = den > 0 ? 1d / den : Math.Pow(10, -decimals),
                         });
                         // Matches never overlap within one regex, so each range here is distinct.
                         protectedRanges.Add((m.Index, m.Index + m.Length)); // protect text from further processing like matching individual inches from match on [inch] component
                     }
                 }

				// Inch matches that overlap a feet-inch range are dropped, so the 6" inside 5'6"
				// is not read a second time.
				matches = InMatches.Matches(parser.Text).Cast<Match>()
					.Where((Match m) => (from t in protectedRanges
										 where m.Index < t.e && m.Index + m.Length > t.s
										 select t).Count() == 0).ToList();
				{
                     foreach (Match m in matches) {
						// Group 5 succeeds only for the bare-fraction form such as 3/4", which has
						// no whole part.
						bool fracFirst = m.Groups[5].Success;
						int denominator = (fracFirst ? int.Parse(m.Groups[6].Value, CultureInfo.InvariantCulture)
							: m.Groups[4].Success ? int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture)
							: 0);
						double numerator = (fracFirst ? double.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture)
							: m.Groups[3].Success ? double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)
							: 0);
						double whole = (fracFirst
							? 0
							: double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
						int decimals = (!fracFirst && m.Groups[1].Value.Contains('.')
							? (m.Groups[1].Value.Length - m.Groups[1].Value.IndexOf('.')) - 1
							: 0);
                     
						parser.Segments.Add(new UnitSettings {
						   Start = m.Index, Length = m.Length, Label = m.Value, UnitSystem = "in",
						   number = whole + (denominator > 0 ? numerator / denominator : 0), unitScale = 25.4, Decimals = decimals,
						   Denominator = denominator,
						   FractionSeparator = m.Groups[2].Success ? m.Groups[2].Value : " ",
						   SpaceBeforeUnit = m.Groups[7].Value, UnitSuffix = m.Groups[8].Value,
						   Step = denominator > 0 ? 1d / denominator : Math.Pow(10, -decimals)
						});
						protectedRanges.Add((m.Index, m.Index + m.Length));
                     }
                 }

			// Metric matches are checked against both earlier passes, so digits inside imperial
			// labels are not reused.
			matches = MetricMatches.Matches(parser.Text).Cast<Match>().ToList();
			{
				foreach (var m in matches) {
					if (protectedRanges.Any((t) => m.Index < t.Item2 && m.Index + m.Length > t.Item1)) {
						continue;
					}

					var numberText = m.Groups[1].Value;
					// A comma anywhere in the number marks it as decimal comma, e.g. "1,25" keeps
					// ',' for output, has 2 decimals and parses as 1.25.
					var separatorChar = numberText.Contains(',') ? ',' : '.';
					var decimalIndex = numberText.IndexOfAny(new[] { '.', ',' });

					var token = new UnitSettings {
						Start = m.Index,
						Length = m.Length,
						Label = m.Value,
						DecimalSeparator = separatorChar,
						Decimals = decimalIndex < 0 ? 0 : (numberText.Length - decimalIndex) - 1,
						number = double.Parse(numberText.Replace(',', '.'), CultureInfo.InvariantCulture),
						Unit = m.Groups[3].Value,
						SpaceBeforeUnit = m.Groups[3].Success ? m.Groups[2].Value : ""
					};
					// A trailing space with no unit after it is not part of the value, so it is
					// cut from the segment and Label is rebuilt from the shortened range.
					if (!m.Groups[3].Success && m.Groups[2].Value.Length > 0) {
						token.Length = token.Length - m.Groups[2].Length;
					}

					token.Label = parser.Text.Substring(token.Start, token.Length);
						// Bare numbers start with scale 1 (mm); Parse and ApplyLabels may change
						// this later.
						token.unitScale = token.Unit == "cm" ? 10 : token.Unit == "m" ? 1000 : 1;
						token.Step = Math.Pow(10, -token.Decimals);
					parser.Segments.Add(token);
				}
			}

			// The rendering and matching methods depend on this order.
			parser.Segments.Sort((a, b) => a.Start.CompareTo(b.Start));

			// Returns the first factor that maps the segment onto the target in mm, or null if
			// none does.
			Func<UnitSettings, double, double?> matchScale = (segment, target) => {
				// A label with an explicit unit or an imperial label has exactly one factor. A
				// bare number is tried as mm, cm and m, and as inches first when alsoTryInches is set.
				var factors = segment.IsImperial() || segment.Unit != ""
					? new[] { segment.unitScale }
					: alsoTryInches ? new[] { 25.4, 1d, 10d, 1000d } : new[] { 1d, 10d, 1000d };
				foreach (double factor in factors) {
					// The tolerance also covers half a display step at that scale. For example 1.8
					// with Step 0.1 against 18.4: factor 1 gives a difference of 16.6, which is
					// too far; factor 10 gives 18 vs 18.4, and 0.4 is within max(0.6, 0.5), so 10
					// is returned.
					if (Math.Abs(segment.number * factor - target) <= Math.Max(xTolerancePx, factor * segment.Step / 2d + 1e-09)) {
						return factor;
					}
				}
				return null;
			};

			// Among segments that match the subtotal, those with an explicit unit come first, then
			// the one whose raw number is closest; at most one segment becomes Total.
			var total = parser.Segments
				.Where(s => matchScale(s, context.Subtotal).HasValue)
				.OrderByDescending(s => s.Unit != "")
				.ThenBy(s => Math.Abs(s.number - context.Subtotal))
				.FirstOrDefault();
			if (total != null) {
				total.unitScale = matchScale(total, context.Subtotal).Value;
				total.Mode = "Total";
			}

			var usedLayers = new HashSet<int>();
			// Each remaining Fixed segment takes at most one layer, and a layer is never given to
			// two segments. Items with zero or negative quantity are skipped.
			foreach (var segment in parser.Segments.Where(s => s.Mode == "Fixed")) {
				int bestLayer = -1;
				double bestFactor = 1d;
				for (int layer = 0; layer < context.Items.Count; layer++) {
					if (usedLayers.Contains(layer) || context.Items[layer].Quantity <= 0d) {
						continue;
					}
					double? factor = matchScale(segment, context.Items[layer].Quantity);
					// The first matching layer is kept unless a later match is included and the
					// current best is not, so included layers win and earlier ones break ties.
					if (factor.HasValue && (bestLayer < 0 || context.Items[layer].IsIncluded && !context.Items[bestLayer].IsIncluded)) {
						bestLayer = layer;
						bestFactor = factor.Value;
					}
				}
				if (bestLayer >= 0) {
					segment.Mode = "Layer:" + bestLayer;
					segment.unitScale = bestFactor;
					usedLayers.Add(bestLayer);
				}
			}

			parser.SelectedLayer = parser.ChooseLayerIndex();
			return parser;
		 }

         /// <summary>
         /// Prefers layers linked to segments; among the candidates, included items rank first and
         /// then larger quantity. It falls back to all items, and returns -1 when there are none.
         /// </summary>
         public int ChooseLayerIndex() {
             var layers = Segments.Select(s => s.LayerNumber()).Where(i => i >= 0).ToList();
             if (layers.Count > 0) {
                 return layers.OrderByDescending(i => Source.Items[i].IsIncluded).ThenByDescending(i => Source.Items[i].Quantity).First();
             }
             if (Source.Items.Count == 0) {
                 return -1;
             }

             return Enumerable.Range(0, Source.Items.Count).OrderByDescending(i => Source.Items[i].IsIncluded).ThenByDescending(i => Source.Items[i].Quantity).First();
         }

         public string JoinLabels() {
             // One mode per segment in segment order, the format ApplyLabels reads back.
             return string.Join(";", Segments.Select(s => s.Mode));
         }

         public void ApplyLabels(string unitMask, int layer) {
             // The whole mask is ignored unless its count matches Segments and every entry is
             // Total, Fixed or Layer:*, since a stale mask would pair modes with the wrong
             // segments.
             string[] unitMaskUnits = (unitMask ?? "").Split(';');
             if (unitMaskUnits.Length == Segments.Count
                 && unitMaskUnits.All(u => u == "Total" || u == "Fixed" || u.StartsWith("Layer:", StringComparison.Ordinal))) {
                 for (int trN = 0; trN < unitMaskUnits.Length; trN++) {
                    UnitSettings item = Segments[trN];
                    item.Mode = unitMaskUnits[trN];
                    double customMetricMm = unitMaskUnits[trN] == "Total"
                        ? Source.Subtotal
                        : item.LayerNumber() >= 0 && item.LayerNumber() < Source.Items.Count
                        ? Source.Items[item.LayerNumber()].Quantity
                        : double.NaN
                        ;
                    // Only bare positive numbers are rescaled; the factor whose result lies
                    // nearest the subtotal or layer quantity is picked, with no tolerance check.
                    if (!double.IsNaN(customMetricMm) && item.Unit == "" && !item.IsImperial() && item.number > 0d) {
                        item.unitScale = (AlsoTryInches ? new[] { 25.4, 1d, 10d, 1000d } : new[] { 1d, 10d, 1000d })
                            .OrderBy((double factor) => Math.Abs((item.number * factor) - customMetricMm))
                            .First();
                    }
                 }
             }

             // An out-of-range layer leaves SelectedLayer unchanged, even when the mask was
             // applied.
             if (layer >= 0 && layer < Source.Items.Count) {
                 SelectedLayer = layer;
             }
         }

         public string RenderTemplate() {
             var builder = new StringBuilder();
             int position = 0;
             foreach (UnitSettings segment in Segments) {
                 builder.Append(Text, position, segment.Start - position);
                 // Linked segments become {thickness} or a 1-based {layer N}. Inch and metric
                 // segments keep their spacing and unit text, while feet-inch labels keep nothing
                 // because their quote marks are part of the value.
                 builder.Append(segment.Mode == "Fixed"
                     ? segment.Label
                     : "{" + (segment.Mode == "Total" ? "thickness" : "layer " + (segment.LayerNumber() + 1)) + "}"
                       + (segment.UnitSystem == "in" ? segment.SpaceBeforeUnit + segment.UnitSuffix
                          : segment.UnitSystem == "ftin" ? ""
                          : segment.SpaceBeforeUnit + segment.Unit));
                 position = segment.Start + segment.Length;
             }
             builder.Append(Text.Substring(position));
             return builder.ToString();
         }

         public string RenderWithValues(double totalMm, double layerMm) {
             var builder = new StringBuilder();
             int position = 0;
             foreach (UnitSettings segment in Segments) {
                 builder.Append(Text, position, segment.Start - position);
                 // Only the Total segment and the segment linked to SelectedLayer get new values;
                 // every other segment keeps its original label.
                 double? value = segment.Mode == "Total"
                     ? totalMm
                     : segment.LayerNumber() >= 0 && segment.LayerNumber() == SelectedLayer
                     ? layerMm
                     : (double?)null;
                 builder.Append(!value.HasValue
                     ? segment.Label
                     : segment.IsImperial()
                     ? FormatSegment(value.Value, segment)
                     : FormatNumber(value.Value / segment.unitScale, segment) + segment.SpaceBeforeUnit + segment.Unit);
                 position = segment.Start + segment.Length;
             }
             builder.Append(Text.Substring(position));
             return builder.ToString();
         }

         public static string FormatSegment(double mm, UnitSettings segment) {
             double inches = mm / 25.4;
             Func<double, string> format = value => {
                 if (segment.Decimals > 0) {
                     return value.ToString("F" + segment.Decimals, CultureInfo.InvariantCulture);
                 }
                 // Without decimals the value is rounded to sixteenths and the fraction reduced,
                 // e.g. 1.5 gives 24 sixteenths, whole 1 and 8/16, which reduces to "1 1/2".
                 int sixteenths = (int)Math.Round(value * 16d);
                 int whole = sixteenths / 16;
                 int numerator = sixteenths % 16;
                 int denominator = 16;
                 while (numerator > 0 && numerator % 2 == 0) {
                     numerator /= 2;
                     denominator /= 2;
                 }
                 if (numerator != 0) {
                     // Feet-inch output always writes the whole inches, so half an inch becomes "0
                     // 1/2"; inch output drops a zero whole part.
                     return (whole > 0 || segment.UnitSystem == "ftin" ? whole + segment.FractionSeparator : "") + numerator + "/" + denominator;
                 }
                 return whole.ToString(CultureInfo.InvariantCulture);
             };
             if (segment.UnitSystem == "in") {
                 return format(inches) + segment.SpaceBeforeUnit + segment.UnitSuffix;
             }
             // Rounding happens before splitting off feet, so a value close to a full foot carries
             // into the feet instead of showing 12 inches. For example 762 mm = 30 in gives 2 feet
             // and "2'-6\"" with the default separator.
             double step = segment.Decimals > 0 ? Math.Pow(10d, -segment.Decimals) : 0.0625;
             double rounded = Math.Round(inches / step) * step;
             int feet = (int)Math.Floor(rounded / 12d + 1e-09);
             return feet + "'" + segment.FeetSeparator + format(rounded - feet * 12) + "\"";
         }

         /// <summary>
         /// Turns a captured imperial value back into mm, e.g. 2' 6 1/2" gives feet 2 and inches 6
         /// + 0.5, so (24 + 6.5) * 25.4 = 774.7.
         /// </summary>
         private static double ParseImperial(string text, UnitSettings segment) {
             double feet = 0d;
             string rest = text.Trim();
             int quote = rest.IndexOf('\'');
             if (segment.UnitSystem == "ftin" && quote >= 0) {
                 feet = double.Parse(rest.Substring(0, quote), CultureInfo.InvariantCulture);
                 rest = rest.Substring(quote + 1).Trim().TrimStart('-').Trim();
             }
             rest = rest.TrimEnd('"', '\'').Trim();
             double inches = 0d;
             // Space and dash both split parts, so "6-1/2" and "6 1/2" are read the same way.
             foreach (string part in rest.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries)) {
                 int slash = part.IndexOf('/');
                 inches += slash > 0
                     ? double.Parse(part.Substring(0, slash), CultureInfo.InvariantCulture) / double.Parse(part.Substring(slash + 1), CultureInfo.InvariantCulture)
                     : double.Parse(part, CultureInfo.InvariantCulture);
             }
             return (feet * 12d + inches) * 25.4;
         }

         private static string FormatNumber(double value, UnitSettings segment) {
             int decimals = segment.Decimals;
             // A whole-number format is widened when the value has a fraction: 12.5 gets 1 decimal
             // and 12.25 gets 2; anything finer is rounded to 2.
             if (decimals == 0 && Math.Abs(value - Math.Round(value)) > 1e-06) {
                 decimals = Math.Abs(value * 10d - Math.Round(value * 10d)) < 1e-06 ? 1 : 2;
             }
             string text = value.ToString("F" + decimals, CultureInfo.InvariantCulture);
             if (segment.DecimalSeparator != ',') {
                 return text;
             }
             return text.Replace('.', ',');
         }

         /// <summary>
         /// Builds an anchored regex from the text with a capture group in place of each linked
         /// segment, then reads the Total segment's value from input. Returns true with NaN when
         /// there is no Total segment.
         /// </summary>
         public bool TryMatch(string input, out double totalMm) {
             totalMm = double.NaN;
             var pattern = new StringBuilder("^");
             int position = 0;
             int groupIndex = 0;
             var captured = new List<(int Group, UnitSettings Segment)>();
             foreach (UnitSettings segment in Segments) {
                 pattern.Append(Regex.Escape(Text.Substring(position, segment.Start - position)));
                 if (segment.Mode == "Fixed") {
                     pattern.Append(Regex.Escape(segment.Label));
                 } else if (segment.UnitSystem == "in") {
                     // Each pattern branch mirrors the output of FormatSegment or FormatNumber for
                     // that unit system, so rendered text can be read back.
                     pattern.Append(@"(\d+(?:\.\d+)?(?:[ -]\d+/\d+)?|\d+/\d+)").Append(Regex.Escape(segment.SpaceBeforeUnit + segment.UnitSuffix));
                     captured.Add((++groupIndex, segment));
                 } else if (segment.UnitSystem == "ftin") {
                     pattern.Append(@"(\d+'\s?-?\s?(?:\d+(?:\.\d+)?)?(?:[ -]\d+/\d+)?\s?(?:""|''))");
                     captured.Add((++groupIndex, segment));
                 } else {
                     pattern.Append(@"(\d+(?:[.,]\d+)?)").Append(Regex.Escape(segment.SpaceBeforeUnit + segment.Unit));
                     captured.Add((++groupIndex, segment));
                 }
                 position = segment.Start + segment.Length;
             }
             // An optional trailing " (n)" after the text is allowed.
             pattern.Append(Regex.Escape(Text.Substring(position))).Append(@"(?: \(\d+\))?$");
             Match match = Regex.Match(input ?? "", pattern.ToString());
             if (!match.Success) {
                 return false;
             }
             // Only the Total segment sets totalMm; captured layer values are matched but not
             // read.
             foreach (var (group, segment) in captured) {
                 if (segment.Mode == "Total") {
                     totalMm = segment.IsImperial()
                         ? ParseImperial(match.Groups[group].Value, segment)
                         : double.Parse(match.Groups[group].Value.Replace(',', '.'), CultureInfo.InvariantCulture) * segment.unitScale;
                 }
             }
             return true;
         }
    }
    [DataContract]
    public sealed class ProgressMessage {
        public const string ProgressType = "progress";
        public const string ResultType = "result";
        public const string ErrorType = "error";

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "fraction")]
        public double Fraction { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
        [DataMember(Name = "path")]
        public string Path { get; set; }

        /// <summary>
        /// Returns null for blank lines, lines that do not start with '{', and JSON the serializer
        /// rejects, so plain log output can be passed in and skipped.
        /// </summary>
        public static ProgressMessage FromJson(string line) {
            if (string.IsNullOrWhiteSpace(line) || !line.TrimStart().StartsWith("{")) {
                return null;
            }

            try {
                using (var stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(line))) {
                    var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ProgressMessage));
                    return (ProgressMessage)serializer.ReadObject(stream);
                }
            } catch (System.Runtime.Serialization.SerializationException) {
                return null;
            }
        }
    }
}
