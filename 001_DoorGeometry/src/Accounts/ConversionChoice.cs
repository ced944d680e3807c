/*
 * Holds what the convert dialog returns: the chosen group plus either an MEP kind, or a surface
 * kind with an element type. Values not set for the chosen group keep their defaults.
 */
using TormeTia.Core.Fitting;
using TormeTia.Revit.Services;
using TormeTia.Revit.Views;
using WindowGeometry;

namespace Accounts;

public sealed class ConversionChoice {
	private ConvertGroup group;
	private MepKind kind;
	private SurfaceKind surface;
	/// <summary>
	/// Null unless the Surface group was confirmed. Confirm refuses to finish a Surface choice
	/// without it.
	/// </summary>
	private SymbolReference? elementType;

	public ConvertGroup GetGroup() => group;
	public void SetGroup(ConvertGroup value) => group = value;
	public MepKind GetKind() => kind;
	public void SetKind(MepKind value) => kind = value;
	public SurfaceKind GetSurface() => surface;
	public void SetSurface(SurfaceKind value) => surface = value;
	public SymbolReference? GetElementType() => elementType;
    public void SetElementType(SymbolReference? value) => elementType = value;
}
