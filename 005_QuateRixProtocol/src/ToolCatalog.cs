/*
 * Builds a fixed catalogue of tool entries. Each entry pairs a tool name, a description written
 * for the caller, and the text of a JSON Schema object for the tool's arguments. The schema text
 * is built only by string concatenation: N, S, B and E each return one "name":{...} property
 * fragment, the call sites join the fragments with commas, and Obj wraps the joined fragments into
 * an object schema with an optional required list. Two constants are mixed in: the units sentence
 * appended to some descriptions, and the optional Revit process id property appended to every
 * schema except the playbook one. No step escapes any text, so every piece must already be valid
 * inside a JSON string.
 */
using System;
using System.Collections.Generic;

namespace QuateRix.Protocol
{
  /// <summary>
  /// Has no instance state and exposes only All; the constants and the five helpers are private and
  /// exist to build it. Frame and Revit are const, so their values are fixed at compile time and
  /// the initializer of All can use them whatever their declaration order. The helpers keep no
  /// state between calls, so the fragments they return depend only on their arguments. The whole
  /// catalogue is built once, before All is first read, and every later read gets that same list
  /// instance.
  /// </summary>
  public static class ToolCatalog
  {
    // units: the line added to the tools that take or give coordinates
    const string Frame = " Coordinates and sizes are millimetres in the Revit model's internal frame (Z up); 'status' gives the survey point and project base point to relate them.";

    // the Revit session to act in when there are several (same name for every tool)
    const string Revit = "\"revit\":{\"type\":\"number\",\"description\":\"Revit process id, only when several Revit sessions run QuateRix (see 'status').\"}";

    /// <summary>
    /// Wraps already-built property fragments into an object schema. properties is placed between
    /// the braces exactly as given. Obj adds no commas between fragments and checks nothing, so
    /// callers must join fragments with "," themselves and must not leave a trailing comma. The
    /// required names are copied in the order passed; duplicates are not removed and the names are
    /// not checked against the properties. With no required names the result has no required key at
    /// all, which leaves every argument optional. That is the case for the tools built with
    /// Obj(Revit) alone and for scan_levels and check_coverage.
    /// </summary>
    static string Obj(string properties, params string[] required)
    {
      // The required array is built only when at least one name is passed. String.Join puts ","
      // between the names, and the fixed text around it supplies the opening and closing quotes
      // and brackets. So required = {"x", "y", "z"} gives ,"required":["x","y","z"], and the
      // single name "id" gives ,"required":["id"]. The leading comma is needed because this text
      // is placed right after the closing brace of properties. With no names, req stays empty and
      // nothing follows that brace.
      var req = required.Length == 0 ? "" : ",\"required\":[\"" + String.Join("\",\"", required) + "\"]";
      // Joins the type, the properties object and the optional required array into one object. For
      // the session-only tools, Obj(Revit) yields {"type":"object","properties":{"revit":{...}}},
      // so the only argument is the optional process id. For get_element, Obj(N("id", "element
      // id") + "," + Revit, "id") yields the id and revit properties followed by
      // ,"required":["id"]. No whitespace is added, so the text is compact. It is one well-formed
      // JSON object only if every fragment passed in is well formed.
      return "{\"type\":\"object\",\"properties\":{" + properties + "}" + req + "}";
    }

    /// <summary>
    /// Returns one numeric property fragment, with no surrounding braces or comma, ready for the
    /// caller to join. The type is number, not integer, so the schema also admits fractional values
    /// for counts and ids such as limit, pixels or id. No minimum, maximum or default keyword is
    /// ever emitted. Ranges such as pixels max 2400 or fov 10..120, and every default, live only in
    /// the description text, so the schema itself does not reject a value outside them.
    /// </summary>
    static string N(string name, string description)
    {
      // name and description are spliced in without escaping. N("id", "element id") returns
      // "id":{"type":"number","description":"element id"}. A double quote inside a description
      // would end the JSON string early, and a backslash would start an escape sequence. Every
      // description passed to these helpers must therefore be plain JSON string content already.
      return "\"" + name + "\":{\"type\":\"number\",\"description\":\"" + description + "\"}";
    }

    /// <summary>
    /// Returns one string property fragment with the same shape as N, but with type string. Many of
    /// the richest arguments are plain strings whose grammar exists only in prose. pipes, runs,
    /// walls, floors and parts hold one item per line or ';' with options after '|', and ids is a
    /// comma-separated list. The schema accepts any string for them. Some choice arguments, such as
    /// kind in trace_run and make_duct or lod in project_plan, are built with S rather than E, so
    /// the words they list are not enforced as an enum.
    /// </summary>
    static string S(string name, string description)
    {
      // S("file", "the .obj path") returns "file":{"type":"string","description":"the .obj path"}.
      // Descriptions here that need quoted words use single quotes, as in the kind property of
      // trace_run ('pipe', 'rect duct' and so on). A single quote needs no escaping inside a JSON
      // string, so the concatenated text stays valid.
      return "\"" + name + "\":{\"type\":\"string\",\"description\":\"" + description + "\"}";
    }

    /// <summary>
    /// Returns one boolean property fragment with the same shape as N and S. The booleans here are
    /// switches such as model, inside, labels, scan, plans, type, replace and all. Their stated
    /// defaults (true for model, inside, labels, scan and plans; false for type in set_parameter)
    /// are written only in the descriptions, because no default keyword is emitted. An omitted
    /// switch therefore has no default in the schema itself.
    /// </summary>
    static string B(string name, string description)
    {
      // B("plans", "make a floor plan per level (default true)") returns
      // "plans":{"type":"boolean","description":"make a floor plan per level (default true)"}.
      // Under this schema the value is a JSON true or false, not the text yes or no that
      // set_parameter uses inside its string value.
      return "\"" + name + "\":{\"type\":\"boolean\",\"description\":\"" + description + "\"}";
    }

    /// <summary>
    /// Returns a string property fragment that also lists its allowed values as a JSON Schema enum.
    /// It is used for closed choices such as mode, axis, color, style, role, action and status. The
    /// values keep the order passed, so the first one listed is not necessarily the default. In
    /// project_log, for example, the enum is add, read while the description says read is the
    /// default. The same name, such as mode, carries different value sets in different tools, so
    /// each enum belongs only to the schema it is built into.
    /// </summary>
    static string E(string name, string description, params string[] values)
    {
      // The enum list uses the same join-and-wrap pattern as the required list in Obj. E("mode",
      // "plan or elevation", "plan", "elevation") returns
      // "mode":{"type":"string","enum":["plan","elevation"],"description":"plan or elevation"},
      // with the enum placed before the description. Values, like names and descriptions, are
      // inserted without escaping. That is why they are simple words such as shaded, hidden,
      // wireframe or realistic.
      return "\"" + name + "\":{\"type\":\"string\",\"enum\":[\"" + String.Join("\",\"", values) + "\"],\"description\":\"" + description + "\"}";
    }

    /// <summary>
    /// Each entry passes a tool name, a description and the schema text from Obj, in that order,
    /// and the list keeps the order written here. Where a description ends with + Frame, the units
    /// sentence is appended to it. Every schema except the playbook one ends its properties with +
    /// Revit, which no tool lists as required. Tools with several modes, such as scan_section and
    /// measure, require only mode, because a schema built here cannot tie fields to a mode. The
    /// plan:, elevation:, circle: or extent: prefixes in the property descriptions carry that rule
    /// instead.
    /// </summary>
    public static readonly List<ToolInfo> All = new List<ToolInfo>
    {
      new ToolInfo(
        "status",
        "The Revit session(s) QuateRix is linked to: Revit version, open model, active view (with its section box in model mm when a 3D view has one: the user's area of interest), levels, point clouds, 360 stations, survey point and project base point. Call first." + Frame,
        Obj(Revit)),

      new ToolInfo(
        "list_levels",
        "Levels of the model: name, elevation (mm, internal frame), id.",
        Obj(Revit)),

      new ToolInfo(
        "list_point_clouds",
        "Point clouds in the model: id, name, file, whether shown in the active view, bounding box (mm, internal frame) and placement.",
        Obj(Revit)),

      new ToolInfo(
        "find_elements",
        "Model elements whose bounding box touches a box: id, category, family, type, level, bounding box, location line / point, size (diameter, width x height), system. At most 'limit' (default 150), nearest the box centre first." + Frame,
        Obj(
          N("minX", "box min X mm") + "," + N("minY", "box min Y mm") + "," + N("minZ", "box min Z mm") + ","
          + N("maxX", "box max X mm") + "," + N("maxY", "box max Y mm") + "," + N("maxZ", "box max Z mm") + ","
          + S("categories", "optional comma-separated categories, e.g. 'Walls,Pipes,Ducts,Cable Trays'") + ","
          + N("limit", "most elements returned (default 150, max 1000)") + "," + Revit,
          "minX", "minY", "minZ", "maxX", "maxY", "maxZ")),

      new ToolInfo(
        "get_element",
        "One element in detail: category, family, type, level, bounding box, location, every parameter with a value (instance and type).",
        Obj(N("id", "element id") + "," + Revit, "id")),

      new ToolInfo(
        "scan_section",
        "A picture of a thin slice of the point cloud with the model drawn on top: strong coloured lines where the model is cut by the slice's middle plane, faint thin lines for model outlines lying inside the slice's thickness (colours per category; id labels only on the cut, the faint ones' ids are listed in the answer), a 1 m grid labelled in mm and a scale bar. mode 'plan': horizontal slice at height z around (x, y), seen from above (image up = +Y). mode 'elevation': vertical slice along the line (x1,y1)->(x2,y2) from zMin to zMax, seen looking to the left of the line (image right = the line's direction, up = +Z). Use it for exact positions and sizes; the answer also gives the pixel scale and the image's corner coordinates." + Frame,
        Obj(
          E("mode", "plan or elevation", "plan", "elevation") + ","
          + N("x", "plan: centre X mm") + "," + N("y", "plan: centre Y mm") + "," + N("z", "plan: cut height mm") + ","
          + N("size", "plan: side of the square shown, mm (default 6000)") + ","
          + N("x1", "elevation: line start X mm") + "," + N("y1", "elevation: line start Y mm") + ","
          + N("x2", "elevation: line end X mm") + "," + N("y2", "elevation: line end Y mm") + ","
          + N("zMin", "elevation: bottom mm") + "," + N("zMax", "elevation: top mm") + ","
          + N("thickness", "slice thickness mm (default 100)") + "," + N("pixels", "image width in pixels (default 1200, max 2400)") + ","
          + E("color", "point colours: scan (RGB of the scan, default) or depth (position across the slice)", "scan", "depth") + ","
          + B("model", "draw the model (default true)") + ","
          + B("inside", "also draw, faint, model outlines inside the slice's thickness that the middle plane does not cut (default true)") + ","
          + B("labels", "write element ids at the cut model outlines (default true)") + "," + Revit,
          "mode")),

      new ToolInfo(
        "model_view",
        "A picture of the model and the point cloud in 3D around a point (Revit's own rendering of a temporary isometric view with a section box; the model is left unchanged). Seen from the direction given by azimuth (degrees anticlockwise from +X, seen from above; the eye is on that side) and elevation (degrees above horizontal)." + Frame,
        Obj(
          N("x", "centre X mm") + "," + N("y", "centre Y mm") + "," + N("z", "centre Z mm") + ","
          + N("size", "side of the section box mm (default 6000)") + ","
          + N("azimuth", "degrees, default 225 (eye at -X -Y)") + "," + N("elevation", "degrees, default 30") + ","
          + B("scan", "show the point clouds (default true)") + "," + B("model", "show model elements (default true)") + ","
          + E("style", "visual style (default shaded)", "shaded", "hidden", "wireframe", "realistic") + ","
          + N("top", "cut the box at this height mm (see inside a room under its ceiling)") + ","
          + N("pixels", "image width in pixels (default 1200, max 2400)") + "," + Revit,
          "x", "y", "z")),

      new ToolInfo(
        "list_photo_stations",
        "360 photo stations of the model: QuateRix's own (imported with import_photo_stations) and LorreNia's 360 View stations if any: id, name, position (mm, internal frame), source.",
        Obj(Revit)),

      new ToolInfo(
        "import_photo_stations",
        "Reads the 360 photos of a Leica .lgsx (Cyclone REGISTER 360 / BLK360) or an .e57 file and places each station by a point cloud of the model (the one whose file shares the scan's coordinate system). Kept in '<model>.quaterix' next to the model file; the model is not changed. Takes about 0.3 s per station.",
        Obj(
          S("path", "the .lgsx or .e57 file") + ","
          + S("cloud", "name or id of the point cloud to place by (default: the first one)") + "," + Revit,
          "path")),

      new ToolInfo(
        "photo_view",
        "The part of a 360 photo looking at a target point (perspective picture as the camera saw it). Picks the nearest station to the target unless 'station' is given. Photos show what the scan cannot say: material, colour, labels, what an object is. Hidden places stay hidden: say so instead of guessing." + Frame,
        Obj(
          N("x", "target X mm") + "," + N("y", "target Y mm") + "," + N("z", "target Z mm") + ","
          + S("station", "station id or name (optional)") + ","
          + N("fov", "horizontal field of view in degrees (default 60, 10..120)") + ","
          + N("pixels", "image width in pixels (default 1200, max 2400)") + "," + Revit,
          "x", "y", "z")),

      new ToolInfo(
        "measure",
        "Numbers measured on the point cloud, the source of every size of an object you make (photos never give sizes). mode 'circle': robust circle fit (TormeTia's, as Fast Pipe) in a slice across 'axis' (z = horizontal slice for upright cylinders; x / y = vertical slices for lying ones) at (x,y,z), inside a square of side 'size': centre, diameter, rms, how much of the circle the scan saw. mode 'profile': circles every 'step' mm from zMin to zMax around (x,y): the diameter along a vertical axis (vessels, columns, heads, bases) for a 'rev' part. mode 'extent': 2nd..98th percentile bounds of the points in a box (keep it tight around one object): boxes, cabinets, plinths, legs." + Frame,
        Obj(
          E("mode", "circle, profile or extent", "circle", "profile", "extent") + ","
          + N("x", "circle / profile: X mm") + "," + N("y", "circle / profile: Y mm") + "," + N("z", "circle: slice position mm (along the axis)") + ","
          + E("axis", "circle: slice across z (default), x or y", "z", "x", "y") + ","
          + N("size", "circle / profile: side of the square searched, mm (default 2000)") + ","
          + N("thickness", "circle / profile: slice thickness mm (default 40 / 30)") + ","
          + N("zMin", "profile: from mm") + "," + N("zMax", "profile: to mm") + "," + N("step", "profile: mm (default 100)") + ","
          + N("minX", "extent: box min X mm") + "," + N("minY", "extent: box min Y mm") + "," + N("minZ", "extent: box min Z mm") + ","
          + N("maxX", "extent: box max X mm") + "," + N("maxY", "extent: box max Y mm") + "," + N("maxZ", "extent: box max Z mm") + "," + Revit,
          "mode")),

      new ToolInfo(
        "make_pipe",
        "TEST, changes the model: real Revit pipes from straight runs you measured (measure mode 'circle' along each run, scan_section for ends and bends), built by TormeTia like its Pipe Run: Fast Pipe's pipe type, piping system and size rules (Settings: Exact / Rounded / Existing), Draw straight; insulation added; elbows and tees by Trim / Extend MEP; one Revit Undo. 'pipes': one per line or ';': 'x1 y1 z1 x2 y2 z2 outsideDiameter' in mm = the axis ends (stop each run where its bend or tee starts; the joint fills the gap) and the scanned outside diameter, insulation included; options after '|': 'ins=30' (insulation mm for this pipe, else 'insulation'), 'dn=32' (the nominal size to use, e.g. the project's standard: the type's size of that nominal, or a new one), 'name=Supply riser', 'est' (not seen well: estimated). The pipe size comes from the outside minus 2 x insulation. 'joins': 'elbow i j' (two pipes meeting at a corner) and 'tee main branch' (the branch end nearer the main), pipe numbers from 1; a joint Revit refuses is reported, the pipes stay. The answer gives per pipe the size made and a fitCheck of its outside (pipe + insulation) against the scan: re-measure pipes 'off'." + Frame,
        Obj(
          S("pipes", "the runs, see above") + ","
          + S("joins", "elbow / tee lines (optional)") + ","
          + N("insulation", "insulation thickness mm for every pipe (default 0)") + ","
          + S("pipeType", "part of a pipe type name (default: Fast Pipe's)") + ","
          + S("system", "part of a piping system type name (default: Fast Pipe's)") + ","
          + S("systemClass", "with system: when no system type is named like it, copy one of this classification under that name: SupplyHydronic, ReturnHydronic, DomesticColdWater, DomesticHotWater, FireProtectWet, OtherPipe...") + "," + Revit,
          "pipes")),

      new ToolInfo(
        "trace_run",
        "Finds whole straight runs from seed points, as TormeTia's Fast Pipe / Fast Duct / Fast Cable Tray do from a click (same detector and settings), and changes nothing: per seed the axis ends, the scanned outside (diameter, or width x height and the height direction 'up'), and why each end stops. Seeds: a point on the run's scanned surface or near its axis (from a scan_section plan / elevation: the pipe's circle, the duct's face), within the seed radius. Feed the runs to make_pipe ('x1 y1 z1 x2 y2 z2 outside', dn=, ins=) / make_duct (width height, up=, exact) with the joins. Much faster than measuring each run by sections: find the runs on plan / elevation slices, seed each once, check the answers, then make them." + Frame,
        Obj(
          S("kind", "'pipe' (default), 'rect duct', 'round duct', 'cable tray' or 'conduit'") + ","
          + S("seeds", "one 'x y z' in mm per line or ';' (at most 60)") + "," + Revit,
          "seeds")),

      new ToolInfo(
        "make_duct",
        "TEST, changes the model: real Revit ducts, cable trays or conduits from straight runs you measured (scan_section across each run for the section, along it for the ends), built by TormeTia like Fast Duct / Fast Cable Tray / Fast Conduit: that tool's type (and duct system), size rules (Settings: Exact / Rounded / Existing), the section turned onto the scanned one, Draw straight; ducts insulated; elbows and tees by Trim / Extend MEP; one Revit Undo. One kind per call. 'runs': one per line or ';': 'x1 y1 z1 x2 y2 z2 width height' (rect duct, cable tray: width across, height along 'up') or 'x1 y1 z1 x2 y2 z2 diameter' (round duct, conduit), in mm = the axis ends (stop where a bend or tee starts) and the scanned outside, insulation included; options after '|': 'ins=25' (duct insulation mm, else 'insulation'), 'up=0,0,1' (direction of the height; default vertical, model Y for a riser), 'exact' (the size as given minus insulation, no rounding: round it yourself to the project's standard, e.g. 25 mm steps), 'name=Exhaust main', 'est'. The duct size comes from the outside minus 2 x insulation. 'joins': 'elbow i j', 'tee main branch', run numbers from 1. The answer gives the size made per run and a fitCheck of its outside against the scan: re-measure runs 'off'." + Frame,
        Obj(
          S("kind", "'rect duct' (default), 'round duct', 'cable tray' or 'conduit'") + ","
          + S("runs", "the runs, see above") + ","
          + S("joins", "elbow / tee lines (optional)") + ","
          + N("insulation", "duct insulation thickness mm for every run (default 0)") + ","
          + S("type", "part of a type name (default: the Fast tool's)") + ","
          + S("system", "part of a duct system type name (ducts only)") + "," + Revit,
          "runs")),

      new ToolInfo(
        "make_accessory",
        "TEST, changes the model: inline pipe accessories (valves, strainers, meters) of a Pipe Accessories type loaded in the project, put on an existing straight pipe at a measured point: sized to the pipe, turned along it, centred on the point; the pipe is broken there and both pieces connect to it; insulated like the pipe. One Revit Undo per accessory. 'accessories': one per line or ';': 'pipeId x y z' (the accessory's centre on the pipe, mm, e.g. the valve body's centre from scan_section); options after '|': 'type=Ball Valve - 2-6 Inch : 50mm' (Family : Type, or part of a name; else 'type'), 'name=...', 'est'. A wrong name lists the loaded types. Keep accessories 20 mm+ from the pipe's ends (on the pipe made before the elbows). Not for ducts, nor for equipment (make_object)." + Frame,
        Obj(
          S("accessories", "the accessories, see above") + ","
          + S("type", "Family : Type (or part of a name) for every line without type=") + "," + Revit,
          "accessories")),

      new ToolInfo(
        "make_wall",
        "TEST, changes the model: real Revit walls from straight runs you measured, built by TormeTia's Fast Wall: a type of exactly the measured thickness (e.g. Wall-200-mm, copied from Fast Wall's type), base level + offset and top level + offset from the heights, ends joined; one Revit Undo. Measure on scan_section plans cut 1-1.5 m above the floor (both faces = thickness and centre; one face only = 'one' and the usual thickness, e.g. 200) and on elevations for the floor and ceiling heights. 'walls': one per line or ';': 'x1 y1 x2 y2 thickness' in mm = the CENTRELINE ends in plan (run them to the corner points of the centrelines, so corners join) and the thickness; options after '|': 'base=-450', 'top=2900' (mm, else the request's 'base' / 'top'), 'one' (one face scanned), 'name=North wall', 'est' (hidden: estimated), 'id=1537920' (move / resize that earlier wall to this line, thickness and heights instead of making a new one: fix walls the fitCheck calls 'off'; walls joined to it follow). Door and window openings are not cut. The answer gives a fitCheck of each wall's faces against the scan: re-measure walls 'off'." + Frame,
        Obj(
          S("walls", "the walls, see above") + ","
          + N("base", "bottom height mm for every wall (top of the floor)") + ","
          + N("top", "top height mm for every wall (underside of the slab or ceiling above)") + ","
          + S("wallType", "part of a wall type name to copy (default: Fast Wall's)") + "," + Revit,
          "walls")),

      new ToolInfo(
        "make_floor",
        "TEST, changes the model: real flat Revit floors from a plan outline you measured, on a floor type of exactly the given thickness (e.g. Floor-150-mm, copied from the project's default floor type), level = the level at or below the top, offset so the top is at the measured height; one Revit Undo. Measure the top on an elevation scan_section (the floor line); the thickness only where the underside shows (slab edge, opening, stair), else the usual one with 'est'. Outline = the inside faces of the walls (or the scanned edge). 'floors': one per line or ';': 'top thickness : x y, x y, x y, ...' in mm (outline points in order, at least 3); options after '|': 'name=Plant room', 'est'. The answer gives a fitCheck of each top against the scan." + Frame,
        Obj(
          S("floors", "the floors, see above") + ","
          + S("floorType", "part of a floor type name to copy (default: the project's default)") + "," + Revit,
          "floors")),

      new ToolInfo(
        "export_points",
        "Writes the raw point cloud points inside a box to a file (float32 x y z in mm, model frame, little endian) for building a surface mesh outside Revit (then make_mesh). Read-only for the model. Keep the box to the part you mesh; 'spacing' is the thinning Revit applies (mm, default 8)." + Frame,
        Obj(
          N("minX", "box min X mm") + "," + N("minY", "box min Y mm") + "," + N("minZ", "box min Z mm") + ","
          + N("maxX", "box max X mm") + "," + N("maxY", "box max Y mm") + "," + N("maxZ", "box max Z mm") + ","
          + N("spacing", "point spacing mm (default 8)") + ","
          + N("maxPoints", "cap (default 2000000, max 4000000)") + ","
          + S("file", "output path (default: TEMP/TormeTia/AI/points-time.f32)") + "," + Revit,
          "minX", "minY", "minZ", "maxX", "maxY", "maxZ")),

      new ToolInfo(
        "make_mesh",
        "TEST, changes the model: DirectShape elements from an OBJ file (vertices in mm, model frame; one element per 'o' / 'g' object, named by it): a solid when the triangles close, else a mesh. For free-form scanned surfaces only when the user asks for a mesh; one Revit Undo. NO HOLES (user's rule): build the OBJ closed (unseen faces capped flat at their measured planes, marked est); the answer gives openEdges: more than 0 = holes: close the mesh and make it again."
        + Frame,
        Obj(
          S("file", "the .obj path") + ","
          + S("category", "Revit category (default Generic Models): Generic Models, Specialty Equipment, Mechanical Equipment, Site...") + ","
          + S("comment", "Comments text (default 'QuateRix mesh from the scan')") + "," + Revit,
          "file")),

      new ToolInfo(
        "analyze_ornament",
        "Carved / moulded details (cornices, skirtings, chair rails, handrails, pilasters, balusters, columns, vases, ceiling rosettes, reliefs): reads the scan in a box round ONE detail, cleans it (thinning, flying points out) and tries each shape kind: sweep-h (straight horizontal run: the median of hundreds of cross slices, closed onto the wall / ceiling found behind it), sweep-v (straight vertical run), revolve (turned round a vertical axis) and relief (height field on a flat surface). Answer: the kind that fits best, its median distance to the scan (residualMm), how much of the outline the scan shows, the estimated parts, the scan quality, the make_object parts it would build, and every kind tried with why it failed. Read-only. Look first with photo_view (what it is) and scan_section / model_view (where): keep the box tight round one detail (clutter, other details and big wall areas spoil the fit); for a long moulding a box 1-3 m long is enough. Free-standing statues are not in phase 1."
        + Frame,
        Obj(
          N("minX", "box min X mm") + "," + N("minY", "box min Y mm") + "," + N("minZ", "box min Z mm") + ","
          + N("maxX", "box max X mm") + "," + N("maxY", "box max Y mm") + "," + N("maxZ", "box max Z mm") + ","
          + S("kind", "auto (default), sweep, sweep-h, sweep-v, revolve or relief: force one kind when the photo says what it is") + ","
          + N("cell", "thinning cell mm (default 3; 2 for fine carving on a dense scan, 5-8 on a sparse one)") + ","
          + N("tolerance", "median distance mm a fit may have (default max(3, cell))") + "," + Revit,
          "minX", "minY", "minZ", "maxX", "maxY", "maxZ")),

      new ToolInfo(
        "make_ornament",
        "TEST, changes the model: analyzes the box like analyze_ornament and builds the detail in place: a sweep or turned shape as a real Generic Model family (Revit extrusion / revolution from the measured profile, fitCheck against the scan as make_object), a relief as one closed DirectShape mesh. Estimated parts are written in the element. One Undo. Run analyze_ornament first and tell the user the kind and what is estimated; a relief is a mesh: say so. A long run that changes direction: one make_ornament per straight piece."
        + Frame,
        Obj(
          N("minX", "box min X mm") + "," + N("minY", "box min Y mm") + "," + N("minZ", "box min Z mm") + ","
          + N("maxX", "box max X mm") + "," + N("maxY", "box max Y mm") + "," + N("maxZ", "box max Z mm") + ","
          + S("kind", "as analyze_ornament") + "," + N("cell", "as analyze_ornament") + "," + N("tolerance", "as analyze_ornament") + ","
          + S("name", "family name (default QuateRix Ornament + time; the same name reshapes the earlier one)") + ","
          + S("category", "default Generic Models") + "," + N("lod", "written in Comments (default 300)") + "," + S("mark", "instance Mark (optional)") + "," + Revit,
          "minX", "minY", "minZ", "maxX", "maxY", "maxZ")),

      new ToolInfo(
        "playbook",
        "The team's working method (read it before modelling a whole room, storey or building, and when you take a role): 'lead' = the senior engineer who plans the stages, gives work to the roles, checks each stage and reports; 'pointcloud', 'architecture', 'structure', 'mep', 'drafter', 'bim' = each role's procedure, tools, rules and checks; 'rules' = the lessons learned on real scans. Text only, nothing changes.",
        Obj(E("role", "which part (default lead)", "lead", "pointcloud", "architecture", "structure", "mep", "drafter", "bim", "rules"))),

      new ToolInfo(
        "scan_levels",
        "The horizontal surfaces of the scan in a box (default: the active 3D view's section box, else the whole scan): height, area, seen from above (floor / slab top) or below (ceiling / underside). The start for levels (make_level) and storey heights. Read-only."
        + Frame,
        Obj(
          N("minX", "box min X mm") + "," + N("minY", "box min Y mm") + "," + N("minZ", "box min Z mm") + ","
          + N("maxX", "box max X mm") + "," + N("maxY", "box max Y mm") + "," + N("maxZ", "box max Z mm") + ","
          + N("spacing", "point spacing mm (default 25)") + "," + N("minShare", "smallest surface, % of the points (default 1)") + "," + Revit)),

      new ToolInfo(
        "make_level",
        "TEST, changes the model: levels at the given elevations (mm), each with a floor plan view (plans=false: none); a level within 5 mm of an existing one is kept, not doubled. 'levels': one per line or ';': 'elevation name', e.g. '0 Level 00; 3200 Level 01'. One Undo."
        + Frame,
        Obj(
          S("levels", "the levels, see above") + "," + B("plans", "make a floor plan per level (default true)") + "," + Revit,
          "levels")),

      new ToolInfo(
        "make_grid",
        "TEST, changes the model: straight grid lines. 'grids': one per line or ';': 'name x1 y1 x2 y2' (mm), e.g. 'A 0 -1000 0 12000'. Put grids on the centre lines of columns / main walls, numbers one way and letters the other. One Undo."
        + Frame,
        Obj(S("grids", "the grids, see above") + "," + Revit, "grids")),

      new ToolInfo(
        "delete_elements",
        "TEST, changes the model: deletes elements by id (your own wrong or duplicate elements, the user's when they ask). Never deletes point clouds, views, types, links, or a level that still hosts elements. Elements that depend on them go too (count in the answer). One Undo."
        + Frame,
        Obj(S("ids", "element ids, comma separated") + "," + Revit, "ids")),

      new ToolInfo(
        "set_parameter",
        "TEST, changes the model: sets one parameter (by the name Revit shows) on elements, or on their types with type=true. Lengths in mm, angles in degrees, Yes/No as yes/no, others as Revit stores them. One Undo."
        + Frame,
        Obj(
          S("ids", "element ids, comma separated") + "," + S("name", "parameter name, e.g. Comments, Mark") + ","
          + S("value", "the value") + "," + B("type", "set it on the elements' types (default false)") + "," + Revit,
          "ids", "name", "value")),

      new ToolInfo(
        "check_coverage",
        "The automatic check of a stage: compares the scan with the model in a box (default: the section box, else the whole scan), with LorreNia's deviation math. Answer: explainedPct (scan points within 'tolerance' of an element), offPct, missingPct (farther than 'missing' from every element); per element the median / p90 of the points ON it (within 50 mm) and a verdict (worst first), plus 'nearbyNotOnIt' when many points sit 50-100 mm off it (clutter, an opening, a missed element beside it); 'unexplained' = plan tiles ('tile' mm, default 2000) with the points nothing explains and their height range, most first = still to model, or clutter left out on purpose. Run it after each stage and before the report. Read-only."
        + Frame,
        Obj(
          N("minX", "box min X mm") + "," + N("minY", "box min Y mm") + "," + N("minZ", "box min Z mm") + ","
          + N("maxX", "box max X mm") + "," + N("maxY", "box max Y mm") + "," + N("maxZ", "box max Z mm") + ","
          + N("tolerance", "mm, a point this close is explained (default 30)") + ","
          + N("missing", "mm, farther than this from every element = unexplained (default 100)") + ","
          + N("spacing", "point spacing mm (default 20)") + ","
          + N("maxPoints", "default 600000") + "," + N("rows", "elements listed (default 40)") + "," + N("places", "unexplained tiles listed (default 25)") + ","
          + N("tile", "tile size mm (default 2000)") + "," + Revit)),

      new ToolInfo(
        "check_model",
        "Model health: Revit's warnings grouped by text (with element ids), the elements QuateRix made per category, the levels and grids. Read-only.",
        Obj(Revit)),

      new ToolInfo(
        "reference_model",
        "Learn from a delivered model of the same project (the human team's work): it is opened read-only in the background (or used if already open; never saved). mode 'summary': its categories, wall / floor types and sizes, pipe / duct / tray / conduit types and sizes, systems, families, the parameters the team fills, levels, grids, views, view templates, sheets, worksets, project information; 'elements': its elements in a box (category, type, family, location, size, system); 'coverage': its elements against the ACTIVE model's scan, like check_coverage (the team's own fit = the benchmark to reach). Use its standards (type names, sizes, systems, families, parameters) when you model."
        + Frame,
        Obj(
          S("model", "the .rvt path, or the title of a model open in Revit") + "," + E("mode", "summary (default), elements or coverage", "summary", "elements", "coverage") + ","
          + S("category", "elements / coverage: only this category, e.g. Pipes") + ","
          + N("minX", "box min X mm") + "," + N("minY", "box min Y mm") + "," + N("minZ", "box min Z mm") + ","
          + N("maxX", "box max X mm") + "," + N("maxY", "box max Y mm") + "," + N("maxZ", "box max Z mm") + ","
          + N("tolerance", "coverage: mm (default 30)") + ","
          + N("missing", "coverage: mm (default 100)") + "," + N("limit", "elements: how many (default 150)") + "," + Revit,
          "model")),

      new ToolInfo(
        "project_log",
        "The project's memory across sessions and Revit restarts: action 'add' records what a role did / left / found (status done, todo or issue; stage; role; ids), action 'read' returns the last entries (status=todo for what is left). Add an entry at the end of every stage and for every issue; read it first when you continue a job.",
        Obj(
          E("action", "add or read (default read)", "add", "read") + ","
          + S("text", "add: what was done / is left / is wrong") + ","
          + S("stage", "add: e.g. '2 Walls level 00'") + ","
          + S("role", "add: lead, pointcloud, architecture, structure, mep, drafter, bim") + ","
          + E("status", "add: done (default), todo or issue; read: only these", "done", "todo", "issue") + ","
          + S("ids", "add: element ids concerned") + ","
          + N("last", "read: how many (default 60)") + "," + Revit)),

      new ToolInfo(
        "next_step",
        "START HERE for any whole room, storey or building job, and call it again after every task: QuateRix runs the team's process and says what to do now: the stage, the role, that role's playbook (the first time in a stage), the task or issue, the check to run, or STOP to wait for the user's go-on. No plan yet = it says how to agree the scope and start one (project_plan action=start). Always do what it says; never skip a stage, a qa_check or a stop.",
        Obj(Revit)),

      new ToolInfo(
        "project_plan",
        "The job's plan kept by QuateRix in Documents\\\\TormeTia\\\\AI\\\\<model>\\\\plan.tsv (survives Revit restarts and other AI apps): stages 1 point cloud + inventory, 2 architecture, 3 structure, 4 MEP (only the disciplines asked), 5 check, 6 documentation, 7 report, each with a role and tasks. action 'start' (after agreeing the scope with the user): disciplines, area, tolerance, lod, standards, leaveOut, mode gates (stops for the user's go-on after stage 1, the first modelling stage and the check; default) or nonstop. 'update' id= status=done|skip|doing|todo note=<what was made / found, with numbers> (required for done / skip). 'issue' title= role= ids= (a problem for a role). 'add' title= stage= role= (a task, e.g. one per zone). 'inventory' items='Pipes 300; Pipe Fittings 200; Mechanical Equipment 20' (Revit categories; qa_check counts against it). 'approve' stage= text=<the user's own words> (only after the user said go on). 'read' (all=true: every task). Every change is also written to project_log.",
        Obj(
          E("action", "read (default), start, update, issue, add, inventory or approve",
            "read", "start", "update", "issue", "add", "inventory", "approve") + ","
          + S("disciplines", "start: architecture, structure, mep (comma separated)") + ","
          + S("area", "start: the area in words / coordinates (default: the section box)") + ","
          + N("tolerance", "start: mm (default 30)") + "," + S("lod", "start: 200, 300 (default), 350, 400") + ","
          + S("standards", "start: the client's standards / delivered model to follow") + ","
          + S("leaveOut", "start: what is not modelled") + ","
          + E("mode", "start: gates (default) or nonstop", "gates", "nonstop") + ","
          + B("replace", "start: start again over an existing plan (kept as a copy)") + ","
          + N("id", "update: task / issue id") + ","
          + E("status", "update: done (default), skip, doing or todo", "done", "skip", "doing", "todo") + ","
          + S("note", "update: what was made / found, numbers") + ","
          + S("title", "issue / add: the text") + ","
          + S("role", "issue / add: lead, pointcloud, architecture, structure, mep, drafter, bim") + ","
          + N("stage", "issue / add / approve: stage number (default the current one)") + "," + S("ids", "element ids concerned") + ","
          + S("items", "inventory: 'Revit category count' per line or ';'") + ","
          + S("text", "approve: the user's own words") + "," + B("all", "read: every task") + "," + Revit)),

      new ToolInfo(
        "qa_check",
        "The BIM gate of a stage, recorded in the plan: in a box (default: the section box, else the whole scan) the scan against the model (like check_coverage), QuateRix's elements off the scan, Revit warnings on QuateRix's elements, clashes (QuateRix's solids inside other elements; joined / connected / insulation pairs left out), and the inventory counts. Every problem becomes an issue for its role (walls / floors: architecture, columns / beams: structure, pipes / ducts / equipment: mep); the stage passes only with no problem and no open issue. Read-only on the model."
        + Frame,
        Obj(
          N("stage", "plan stage checked (default the current one)") + "," + N("minX", "box min X mm") + "," + N("minY", "box min Y mm") + "," + N("minZ", "box min Z mm") + ","
          + N("maxX", "box max X mm") + "," + N("maxY", "box max Y mm") + "," + N("maxZ", "box max Z mm") + ","
          + N("tolerance", "mm (default the plan's, else 30)") + "," + N("spacing", "point spacing mm (default 20)") + ","
          + N("clashLimit", "QuateRix elements tested for clashes (default 600)") + "," + N("rows", "problems listed (default 40)") + "," + Revit)),

      new ToolInfo(
        "write_report",
        "Writes the stage / project report as an HTML file in Documents\\\\TormeTia\\\\AI\\\\<model> and returns its path: 'body' in simple markdown (# headings, - bullets, | tables |, **bold**), 'pictures' one per line or ';': 'caption | x y z size azimuth elevation [noscan] [top=2800]' (Revit pictures like model_view; top= cuts the box at that height to show inside a room). Put in it: what was modelled, check_coverage numbers, what is estimated, issues and what is left.",
        Obj(
          S("title", "report title") + "," + S("body", "the text, simple markdown") + ","
          + S("pictures", "pictures, see above") + "," + Revit,
          "title", "body")),

      new ToolInfo(
        "make_object",
        "TEST, changes the model: builds a family from simple solids in model coordinates and places it (or reshapes the one made before with the same name), then checks every part against the scan. Use it for equipment and objects without a native Revit element (tanks, pumps, AHUs, cabinets, fixtures, furniture...). Pipes are not for it: make_pipe makes real Revit pipes. Walls and floors are not for it: make_wall / make_floor. Roofs, columns, beams, ducts, trays, doors and windows are not for it either: tell the user to make those with the TormeTia tools (Fast Duct, Fast Column, Door/Window...). Every size and position from measure / scan_section; photos (project 360 or the user's own pictures) only say what the object is and which parts it has. 'parts': one solid per line or separated by ';', numbers in mm: 'box cx cy cz w d h [rotDeg]' (centre, sizes along X/Y/Z, turned about Z), 'cyl x1 y1 z1 x2 y2 z2 diameter' (between two points), 'rev cx cy : r z, r z, ...' (profile turned around the vertical axis at cx,cy; z absolute; closed along the axis), 'ext z0 h : x y, x y, ...' (vertical prism from a plan polygon), 'side x1 y1 x2 y2 : a z, a z, ...' (horizontal prism along the plan line 1->2 from a section polygon, a = mm to the left of the line, z absolute: sloped tops, wedges, channels, L / U frames), 'blend z0 h : x y, ... / x y, ...' (vertical blend from a bottom to a top plan polygon, same point count: cushions, pillows, tapered bases), 'sweep d : x y z, ...' (round bar of diameter d along a path in one plane: curved legs, armrests, tube frames). In these point lists '@u v' (or '@x y z') is a point ON an arc between its neighbours. Revit forms only (user 2026-11-02: free-form meshes broke the shapes): curved furniture (sofas, pillows, upholstered chairs) from blend / side / ext / rev / sweep with arcs (@), several parts each. Options after '|': 'name=Body', 'mat=Galvanised steel #B4B9BE', 'conn=pipe' / 'conn=duct' / 'conn=power' (cyl only: connector on the end at its second point, sized to it; 'pipe:SupplyHydronic' names the system), 'est' (the scan does not show it: estimated from the photos). LOD: 200 = one or a few envelope solids; 300 = every main part at its measured size (body, heads, legs, base, manways, nozzles); 350 = 300 + a connector on every pipe / duct / power end; 400 = 350 + the small parts the scan shows (flanges, valves, handles, gauges), a material per part, mark and description. The answer's fitCheck gives per part the points near it and the distances: re-measure parts 'off'; parts 'not seen' stay as estimates and must be told to the user. One Revit Undo entry."
        + Frame,
        Obj(
          S("name", "family name (same name = reshape the earlier one)") + ","
          + S("parts", "the solids, see above") + ","
          + S("category", "Mechanical Equipment (default), Generic Models, Plumbing Fixtures, Electrical Equipment, Electrical Fixtures, Lighting Fixtures, Furniture, Casework, Specialty Equipment, Fire Protection, Pipe Accessories, Duct Accessories, Communication Devices, Security Devices, Planting or Site") + ","
          + N("lod", "200, 300 (default), 350 or 400: written in Comments with the estimated parts") + "," + S("mark", "instance Mark (optional)") + ","
          + S("description", "type Description (optional)") + ","
          + N("x", "placement point X mm (default: bottom of the first solid)") + "," + N("y", "placement point Y mm") + "," + N("z", "placement point Z mm") + "," + Revit,
          "name", "parts")),
    };
  }
}
