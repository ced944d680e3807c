using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WindowGeometry;

namespace Framing;

/// <summary>
/// A mullion cross-section: a rectangle, a round bar or an I / T bar.
/// Its code form is the shape letter followed by the dimensions in mm
/// joined by 'x', e.g. "R50x150" or "I50x150x8x6"; "-" stands for none.
/// </summary>
internal sealed class Section {
	/// <summary>The shape names, in the order of the letters "RCIT".</summary>
	public static readonly string[] KindNames =
		{ "Rect", "Round", "I", "T" };

	/// <summary>'R' rectangle, 'C' round, 'I' I-bar, 'T' T-bar.</summary>
	public char Shape = 'R';

	public double Width = 50;
	public double Height = 150;

	/// <summary>The flange thickness of an I / T bar.</summary>
	public double FlangeThickness = 8;

	/// <summary>The web thickness of an I / T bar.</summary>
	public double WebThickness = 6;

	/// <summary>The code for no section.</summary>
	public const string EmptyCode = "-";
	public bool IsRound()
		=> Shape == 'C';
	public bool HasFlanges()
		=> Shape == 'I' || Shape == 'T';

	/// <summary>The code form.</summary>
	public string ToCode()
		=> IsRound() ? FormattableString.Invariant($"C{Width:0.#}")
		: HasFlanges() ? FormattableString.Invariant($"{Shape}{Width:0.#}x{Height:0.#}x{FlangeThickness:0.#}x{WebThickness:0.#}")
		: FormattableString.Invariant($"R{Width:0.#}x{Height:0.#}");
	/// <summary>A readable description, e.g. "Rect 50x150".</summary>
	public string Describe() => IsRound() ? $"Round {LengthUnits.FormatLength(Width)}"
		: HasFlanges() ? $"{Shape} {LengthUnits.FormatLength(Width)}x{LengthUnits.FormatLength(Height)}x{LengthUnits.FormatLength(FlangeThickness)}x{LengthUnits.FormatLength(WebThickness)}"
		: $"Rect {LengthUnits.FormatLength(Width)}x{LengthUnits.FormatLength(Height)}";
	/// <summary>
	/// A shape letter outside "RCIT" gives index -1 and throws.
	/// </summary>
	public string KindName() => KindNames["RCIT".IndexOf(Shape)];

	/// <summary>The section for a code, or null.</summary>
	public static Section Parse(string code) {
		// A null, empty or "-" code, or one whose first letter is not among "RCIT", has no
		// section.
		if (string.IsNullOrEmpty(code) || code == EmptyCode || "RCIT".IndexOf(code[0]) < 0)
			return null;
		try {
			// Every part after the letter must be an invariant-culture number, so "R50,5x150"
			// fails with FormatException and yields null.
			double[] values = code[1..].Split('x')
				.Select(part => double.Parse(part, CultureInfo.InvariantCulture)).ToArray();
			Section section = new() { Shape = code[0], Width = values[0] };
			// A round bar takes only its diameter, so "C60" keeps the default height and
			// thicknesses.
			if (section.IsRound()) return section;
			// A code with too few numbers, such as "R50", throws IndexOutOfRangeException here and
			// yields null; extra numbers are ignored.
			section.Height = values[1];
			if (section.HasFlanges()) { section.FlangeThickness = values[2]; section.WebThickness = values[3]; }
			return section;
		} catch (FormatException) {
			return null;
		} catch (IndexOutOfRangeException) {
			return null;
		}
	}

	/// <summary>The section for a description such as "Rect 50x150", or null.</summary>
	public static Section ParseDescription(string description) {
		// A null description splits as an empty one and gives one part, hence null.
		string[] parts = (description ?? "").Split(' ');
		if (parts.Length != 2) return null;
		// The description must be a kind name and the dimensions separated by one space; "Rect
		// 50x150" becomes the code "R50x150".
		string letter = parts[0] == "Rect" ? "R"
			: parts[0] == "Round" ? "C" : parts[0] == "I" || parts[0] == "T" ? parts[0] : null;
		return letter == null ? null : Parse(letter + parts[1]);
	}
	/// <summary>The depth of the section: the diameter of a round bar,
	/// else the height.</summary>
	public double Depth() => IsRound() ? Width : Height;
	/// <summary>The outline as (x, y) points in mm around the centre, or
	/// null for a round bar.</summary>
	public List<(double, double)> GetOutline() {
		// The flange is capped one mm short of half the height and the web two mm short of the
		// width, so the outline keeps its shape even for a section that fails Validate.
		double halfWidth = Width / 2, halfHeight = Height / 2,
			flange = Math.Min(FlangeThickness, Height / 2 - 1), halfWeb = Math.Min(WebThickness, Width - 2) / 2;
		return Shape switch {
			'I' => new() { (-halfWidth, -halfHeight), (halfWidth, -halfHeight), (halfWidth, -halfHeight + flange), (halfWeb, -halfHeight + flange),
				(halfWeb, halfHeight - flange), (halfWidth, halfHeight - flange), (halfWidth, halfHeight), (-halfWidth, halfHeight), (-halfWidth, halfHeight - flange),
				(-halfWeb, halfHeight - flange), (-halfWeb, -halfHeight + flange), (-halfWidth, -halfHeight + flange) },
			'T' => new() { (-halfWeb, -halfHeight), (halfWeb, -halfHeight), (halfWeb, halfHeight - flange), (halfWidth, halfHeight - flange),
				(halfWidth, halfHeight), (-halfWidth, halfHeight), (-halfWidth, halfHeight - flange), (-halfWeb, halfHeight - flange) },
			'C' => null,
			_ => new() { (-halfWidth, -halfHeight), (halfWidth, -halfHeight), (halfWidth, halfHeight), (-halfWidth, halfHeight) }
		};
	}
	/// <summary>Why the section is out of range, or null.</summary>
	public string Validate() => Width is < 10 or > 600 ? "the width must be 10 to 600 mm"
		: !IsRound() && Height is < 10 or > 1000 ? "the depth must be 10 to 1000 mm"
		: HasFlanges() && (FlangeThickness < 1 || FlangeThickness * 2 >= Height || WebThickness < 1 || WebThickness >= Width)
			? "the flange must be thinner than half the depth, the web thinner than the width"
		: null;
}
