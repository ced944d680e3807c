/*
 * Builds ribbon icons as ImageSources from WPF path markup on a 32-unit grid, handing each drawing
 * to Icons.Render at the pixel size the caller asks for. Most public methods pass Draw a filled
 * body path and a stroked lines path, and the switch icons go through Toggle. The three badge
 * wrappers take any such factory and return a new one that draws its icon, then a small coloured
 * shape over the bottom-right corner. Every brush and pen is frozen, so the static instances can
 * be shared.
 */
using System;
using System.Windows;
using System.Windows.Media;
using RevitBoard.Ui;

namespace Framing;

/// <summary>
/// The ribbon icons, drawn in code on a 32-unit grid like <see cref="Icons"/>: a light body with a
/// navy outline and navy detail lines. The badge wrappers mark the Fast, Pick to and Custom
/// variants of one icon.
/// </summary>
public static class IconFactory
{
    /// <summary>
    /// Body is Draw's default fill for body shapes, and the track colour of the off switch.
    /// </summary>
    private static readonly Brush Body = Frozen(new SolidColorBrush(Color.FromRgb(0xDC, 0xE8, 0xF8)));
    /// <summary>
    /// Navy is the stroke colour of every pen Pen builds, and the track of the on switch.
    /// </summary>
    private static readonly Brush Navy = Frozen(new SolidColorBrush(Color.FromRgb(0x14, 0x40, 0x8A)));
    /// <summary>
    /// Amber is used only by the sun and warning icons and by the warning badge.
    /// </summary>
    private static readonly Brush Amber = Frozen(new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)));
    private static readonly Brush Green = Frozen(new SolidColorBrush(Color.FromRgb(0x22, 0xB0, 0x4A)));
    private static readonly Brush Red = Frozen(new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)));

    /// <summary>
    /// Each factory takes the pixel size. Its first path is filled and outlined, and its second is
    /// only stroked. Either path may be null: the link and menu icons have lines only, while the
    /// avatar, bar chart, boxes, filter, open folder and shirt icons have a body only.
    /// </summary>
    public static ImageSource CreateArchiveIcon(int size) => Draw(size, "M5,10 H27 V27 H5 Z M3,5 H29 V10 H3 Z", "M13,15 H19");
    /// <summary>
    /// A circle is written as an arc from (16,4) to (15.99,4) with the large-arc flag set. An arc
    /// whose end point equals its start point draws nothing, so the end is nudged by 0.01 to sweep
    /// almost the whole way round.
    /// </summary>
    public static ImageSource CreateAvatarIcon(int size) => Draw(size, "M16,4 A5.5,5.5 0 1 1 15.99,4 Z M6,28 C6,19 26,19 26,28 Z", null);
    public static ImageSource CreateBarChartIcon(int size) => Draw(size, "M5,18 H10 V28 H5 Z M13.5,10 H18.5 V28 H13.5 Z M22,4 H27 V28 H22 Z", null);
    public static ImageSource CreateBooksIcon(int size) => Draw(size, "M5,6 H11 V28 H5 Z M12,4 H18 V28 H12 Z M19,8 L24,6 L29,27 L24,29 Z", "M5,24 H18");
    public static ImageSource CreateBoxIcon(int size) => Draw(size, "M4,12 H28 V28 H4 Z", "M4,12 L9,5 H23 L28,12 M16,12 V19");
    public static ImageSource CreateBoxesIcon(int size) => Draw(size, "M3,15 H15 V28 H3 Z M17,15 H29 V28 H17 Z M10,3 H22 V13 H10 Z", null);
    public static ImageSource CreateBuildingIcon(int size) => Draw(size, "M6,4 H22 V29 H6 Z M22,12 H28 V29 H22 Z", "M10,9 H12 M16,9 H18 M10,15 H12 M16,15 H18 M10,21 H12 M16,21 H18");
    public static ImageSource CreateCadIcon(int size) => Draw(size, "M4,28 L4,4 L28,28 Z", "M9,23 L9,16 L16,23 Z");
    /// <summary>
    /// The body is a circle of radius 13 centred on (16,16), drawn with the same nearly-closed arc.
    /// The tick is stroked over it.
    /// </summary>
    public static ImageSource CreateCheckBadgeIcon(int size) => Draw(size, "M16,3 A13,13 0 1 1 15.99,3 Z", "M10,16 L14,21 L23,11");
    public static ImageSource CreateContactIcon(int size) => Draw(size, "M3,7 H29 V25 H3 Z", "M8,12 H16 M8,17 H16 M8,21 H13 M21,12 V20");
    public static ImageSource CreateCubeIcon(int size) => Draw(size, "M16,4 L27,10 V22 L16,28 L5,22 V10 Z", "M5,10 L16,16 L27,10 M16,16 V28");
    public static ImageSource CreateDoorIcon(int size) => Draw(size, "M8,3 H24 V29 H8 Z", "M19,16 H21");
    public static ImageSource CreateDownloadIcon(int size) => Draw(size, "M13,3 H19 V14 H24 L16,22 L8,14 H13 Z", "M5,22 V28 H27 V22");
    public static ImageSource CreateEnabledToggleIcon(int size) => Toggle(size, true, Green);
    public static ImageSource CreateFilterIcon(int size) => Draw(size, "M3,5 H29 L19,17 V27 L13,29 V17 Z", null);
    public static ImageSource CreateFlagIcon(int size) => Draw(size, "M7,5 H25 L21,11 L25,17 H7 Z", "M7,4 V29");
    public static ImageSource CreateGridIcon(int size) => Draw(size, "M4,4 H28 V28 H4 Z", "M12,4 V28 M20,4 V28 M4,12 H28 M4,20 H28");
    /// <summary>
    /// "M22,10 H23" is a 1-unit segment. With the 2-wide pen and round caps, it shows as a dot
    /// about 3 units long: the sun in the picture.
    /// </summary>
    public static ImageSource CreateImageIcon(int size) => Draw(size, "M3,6 H29 V26 H3 Z", "M6,23 L13,14 L18,20 L22,16 L27,23 M22,10 H23");
    /// <summary>
    /// With no body, only the two chain links and the bar between them are stroked. Nothing is
    /// filled.
    /// </summary>
    public static ImageSource CreateLinkIcon(int size) => Draw(size, null, "M13,19 L19,13 M11,14 L7,18 A4.5,4.5 0 0 0 14,25 L18,21 M21,18 L25,14 A4.5,4.5 0 0 0 18,7 L14,11");
    public static ImageSource CreateListIcon(int size) => Draw(size, "M4,6 H7 V9 H4 Z M4,14 H7 V17 H4 Z M4,22 H7 V25 H4 Z", "M11,7.5 H28 M11,15.5 H28 M11,23.5 H28");
    public static ImageSource CreateLocationIcon(int size) => Draw(size, "M16,29 C16,29 6,18 6,12 A10,10 0 0 1 26,12 C26,18 16,29 16,29 Z", "M16,8 A4,4 0 1 1 15.99,8");
    public static ImageSource CreateMailIcon(int size) => Draw(size, "M3,7 H29 V25 H3 Z", "M3,7 L16,18 L29,7");
    public static ImageSource CreateMenuIcon(int size) => Draw(size, null, "M5,8 H27 M5,16 H27 M5,24 H27");
    public static ImageSource CreateMessageIcon(int size) => Draw(size, "M4,5 H28 V21 H13 L7,27 V21 H4 Z", "M9,11 H23 M9,15 H19");
    public static ImageSource CreateMonitorIcon(int size) => Draw(size, "M3,4 H29 V22 H3 Z", "M16,22 V27 M10,28 H22");
    public static ImageSource CreateNetworkIcon(int size) => Draw(size, "M16,3 A4,4 0 1 1 15.99,3 Z M6,21 A4,4 0 1 1 5.99,21 Z M26,21 A4,4 0 1 1 25.99,21 Z", "M16,11 V17 M9,23 L16,17 L23,23");
    public static ImageSource CreateNodesIcon(int size) => Draw(size, "M4,4 H12 V12 H4 Z M20,12 H28 V20 H20 Z M4,20 H12 V28 H4 Z", "M12,8 H16 V24 H12 M16,16 H20");
    public static ImageSource CreateNoteIcon(int size) => Draw(size, "M6,3 H21 L27,9 V29 H6 Z", "M21,3 V9 H27 M10,15 H22 M10,20 H22 M10,25 H18");
    /// <summary>
    /// The folder is two filled subpaths, the back and the open front, so where they overlap the
    /// front is painted over the back.
    /// </summary>
    public static ImageSource CreateOpenFolderIcon(int size) => Draw(size, "M3,8 H12 L15,11 H27 V14 H9 L3,27 Z M9,15 H30 L25,27 H3 Z", null);
    /// <summary>
    /// Only the PDF, sun and warning icons pass their own fill. The PDF page is filled red, and its
    /// inner rectangle is only stroked.
    /// </summary>
    public static ImageSource CreatePdfIcon(int size) => Draw(size, "M6,3 H21 L27,9 V29 H6 Z", "M21,3 V9 H27 M9,16 H24 V24 H9 Z", Red);
    public static ImageSource CreateSearchIcon(int size) => Draw(size, "M13,4 A8,8 0 1 1 12.99,4 Z", "M19,19 L28,28");
    public static ImageSource CreateSettingsIcon(int size) => Draw(size, "M14,2 H18 L19,7 L23,5 L27,9 L25,13 L30,14 V18 L25,19 L27,23 L23,27 L19,25 L18,30 H14 L13,25 L9,27 L5,23 L7,19 L2,18 V14 L7,13 L5,9 L9,5 L13,7 Z", "M16,12 A4,4 0 1 1 15.99,12");
    public static ImageSource CreateShareIcon(int size) => Draw(size, "M24,3 A4,4 0 1 1 23.99,3 Z M8,12 A4,4 0 1 1 7.99,12 Z M24,21 A4,4 0 1 1 23.99,21 Z", "M11,14 L21,9 M11,18 L21,23");
    public static ImageSource CreateSheetIcon(int size) => Draw(size, "M5,3 H27 V29 H5 Z", "M5,10 H27 M12,10 V29");
    public static ImageSource CreateShirtIcon(int size) => Draw(size, "M10,4 L16,7 L22,4 L29,9 L26,14 L23,12 V28 H9 V12 L6,14 L3,9 Z", null);
    /// <summary>
    /// The arcs with radii 4 and 7 give the spool's elliptical ends. The lines path redraws the
    /// right end's front curve so it shows over the fill.
    /// </summary>
    public static ImageSource CreateSpoolIcon(int size) => Draw(size, "M6,9 H26 A4,7 0 0 1 26,23 H6 A4,7 0 0 1 6,9 Z", "M26,9 A4,7 0 0 0 26,23");
    public static ImageSource CreateStackIcon(int size) => Draw(size, "M16,3 L29,9 L16,15 L3,9 Z", "M3,15 L16,21 L29,15 M3,21 L16,27 L29,21");
    public static ImageSource CreateStandIcon(int size) => Draw(size, "M4,4 H28 V8 H4 Z M7,20 H25 V25 H7 Z", "M10,8 V20 M22,8 V20");
    /// <summary>
    /// The body circle has radius 6 around (16,16). The eight rays start 10 units from the centre,
    /// leaving a gap to the body.
    /// </summary>
    public static ImageSource CreateSunIcon(int size) => Draw(size, "M16,10 A6,6 0 1 1 15.99,10 Z", "M16,2 V6 M16,26 V30 M2,16 H6 M26,16 H30 M6,6 L9,9 M23,23 L26,26 M26,6 L23,9 M6,26 L9,23", Amber);
    public static ImageSource CreateSwitchOffIcon(int size) => Toggle(size, false, Body);
    public static ImageSource CreateSwitchOnIcon(int size) => Toggle(size, true, Navy);
    public static ImageSource CreateTableIcon(int size) => Draw(size, "M3,5 H29 V27 H3 Z", "M3,12 H29 M3,19 H29 M12,5 V27 M21,5 V27");
    public static ImageSource CreateTransformIcon(int size) => Draw(size, "M4,4 H12 V12 H4 Z M20,20 H28 V28 H20 Z", "M12,12 L19,19 M14,19 H19 V14");
    public static ImageSource CreateUndoIcon(int size) => Draw(size, "M3,12 L10,6 V18 Z", "M9,12 H20 A7,7 0 0 1 20,26 H12");
    public static ImageSource CreateUploadIcon(int size) => Draw(size, "M13,22 H19 V11 H24 L16,3 L8,11 H13 Z", "M5,22 V28 H27 V22");
    public static ImageSource CreateWalletIcon(int size) => Draw(size, "M3,8 H27 V27 H3 Z M19,14 H29 V21 H19 Z", "M3,8 L21,3 L23,8");
    /// <summary>
    /// "M16,23 V24" is the warning's dot: round caps turn the 1-unit stroke into a dot under the
    /// bar from 11 to 19.
    /// </summary>
    public static ImageSource CreateWarningIcon(int size) => Draw(size, "M16,3 L30,28 H2 Z", "M16,11 V19 M16,23 V24", Amber);
    public static ImageSource CreateWindowIcon(int size) => Draw(size, "M5,4 H27 V28 H5 Z", "M16,4 V28 M5,16 H27");

    /// <summary>The icon with a small amber warning triangle at its bottom right (the Fast tools).</summary>
    public static Func<int, ImageSource> WithWarningBadge(Func<int, ImageSource> icon) => Badge(icon, "M25,19 L31,30 H19 Z", Amber);

    /// <summary>The icon with a navy dot at its bottom right (the Pick to tools).</summary>
    public static Func<int, ImageSource> WithDotBadge(Func<int, ImageSource> icon) => Badge(icon, "M25,21 A4.5,4.5 0 1 1 24.99,21 Z", Navy);

    /// <summary>The icon with a green corner at its bottom right (the Custom tools).</summary>
    public static Func<int, ImageSource> WithCornerBadge(Func<int, ImageSource> icon) => Badge(icon, "M31,20 V31 H20 Z", Green);

    /// <summary>
    /// Fills and outlines the body first, then strokes the lines over it, so detail lines stay
    /// visible on top of the fill.
    /// </summary>
    private static ImageSource Draw(int size, string body, string lines, Brush fill = null) => Icons.Render(size, dc =>
    {
        if (body != null)
        {
            // A null fill falls back to Body. The 1.5-wide outline is thinner than the 2-wide
            // detail lines.
            dc.DrawGeometry(fill ?? Body, Pen(1.5), System.Windows.Media.Geometry.Parse(body));
        }
        if (lines != null)
        {
            // With a null brush the geometry is only stroked, so closed subpaths in the lines path
            // stay hollow. The PDF icon's inner rectangle is one of them.
            dc.DrawGeometry(null, Pen(2), System.Windows.Media.Geometry.Parse(lines));
        }
    });

    /// <summary>A switch: a rounded track with its knob right (on) or left (off).</summary>
    private static ImageSource Toggle(int size, bool on, Brush track) => Icons.Render(size, dc =>
    {
        // The track spans x 3 to 29 and y 10 to 22. Its corner radius of 6 is half its height of
        // 12, so both ends are fully rounded.
        dc.DrawRoundedRectangle(track, Pen(1.5), new Rect(3, 10, 26, 12), 6, 6);
        // The knob's centre at x 23 or 9 lies 6 units in from the track's end. That matches the
        // corner radius, so the knob sits centred in the rounded end.
        dc.DrawEllipse(Brushes.White, Pen(1.5), new Point(on ? 23 : 9, 16), 4.5, 4.5);
    });

    /// <summary>
    /// Returns a factory rather than an image, so the wrapped icon is rendered again at whatever
    /// size the returned function is called with.
    /// </summary>
    private static Func<int, ImageSource> Badge(Func<int, ImageSource> icon, string badge, Brush fill) => size => Icons.Render(size, dc =>
    {
        // The inner icon, rendered at the same pixel size, is laid over the whole 32-unit grid
        // before the badge is drawn on top of it.
        dc.DrawImage(icon(size), new Rect(0, 0, 32, 32));
        // The 1-unit white outline sets the badge apart from the icon lines beneath it.
        dc.DrawGeometry(fill, new Pen(Brushes.White, 1), System.Windows.Media.Geometry.Parse(badge));
    });

    /// <summary>
    /// Builds a new pen on each call. Round caps and joins soften line ends and corners, and they
    /// make very short strokes show as dots.
    /// </summary>
    private static Pen Pen(double width)
    {
        Pen pen = new(Navy, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        pen.Freeze();
        return pen;
    }

    private static Brush Frozen(SolidColorBrush brush)
    {
        brush.Freeze();
        return brush;
    }
}
