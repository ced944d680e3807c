/*
 * Builds JSON text replies that describe the open Revit model for a pipe-based tool protocol. The
 * replies cover session and active-view info, levels, point clouds, elements inside a box, and one
 * element's details with its parameters. Each public method starts a JsonWriter, chains field
 * writes onto it and returns the finished string through ToolDispatcher.TextResponse.
 * GetElementsInRegion and GetElementDetails share WriteElementSummary, which only appends fields,
 * so its callers must open and close the enclosing object. An unmatched category list or an
 * unknown id throws ArgumentException rather than returning a reply.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuateRix.Protocol;

namespace Bridge {
internal static class ModelExporter {
 public static PipeResponse GetSessionInfo(UIApplication h) {
 var sb=new JsonWriter().BeginObject(null); sb.WriteValue("quaterix",QuateRix.Revit.App.Version).WriteValue("revit",h.Application.VersionNumber)
 .WriteValue("build",h.Application.VersionBuild).WriteValue("process",System.Diagnostics.Process.GetCurrentProcess().Id)
 .WriteValue("units","mm, Revit internal frame (Z up)");
 var uid=h.ActiveUIDocument;
 // With no active document the object is closed early with model set to null, so none of the keys
 // that need a Document are written.
 if (uid==null){sb.WriteValue("model",null).WriteValue("note","No model open.");return ToolDispatcher.TextResponse(sb.EndObject().ToString());}
 var doc=uid.Document;
 sb.WriteValue("model",doc.Title).WriteValue("path",doc.PathName).WriteValue("workshared",doc.IsWorkshared)
 .WriteValue("family",doc.IsFamilyDocument);
 var av=uid.ActiveView;
 if (av!=null){
 sb.BeginObject("activeView").WriteValue("name",av.Name).WriteValue("type",av.ViewType.ToString()).WriteValue("id",Units.ElementIdValue(av.Id));
 // Only a 3D view whose section box is active gets a sectionBox object; any other view gets just
 // name, type and id.
 if (av is View3D v3 && v3.IsSectionBoxActive){
 var bb=v3.GetSectionBox();
 // Section box min/max are in the VIEW's local space: apply the transform
 // and take the world-axis-aligned extent of the 8 corners so min/max stay
 // consistent when the box is rotated (e.g. along an alignment).
 var corners=new System.Collections.Generic.List<XYZ>();
 // Three nested two-value loops produce all 8 combinations of min and max coordinates.
 foreach(var xv in new[]{bb.Min.X,bb.Max.X})
 foreach(var yv in new[]{bb.Min.Y,bb.Max.Y})
 foreach(var zv in new[]{bb.Min.Z,bb.Max.Z})
 corners.Add(bb.Transform.OfPoint(new XYZ(xv,yv,zv)));
 // Min and max are taken per axis over the transformed corners, so each written min coordinate is
 // at most the matching max.
 sb.BeginObject("sectionBox").WritePoint("min",new XYZ(
 System.Linq.Enumerable.Min(corners,p=>p.X),System.Linq.Enumerable.Min(corners,p=>p.Y),
 System.Linq.Enumerable.Min(corners,p=>p.Z))).WritePoint("max",new XYZ(
 System.Linq.Enumerable.Max(corners,p=>p.X),System.Linq.Enumerable.Max(corners,p=>p.Y),
 System.Linq.Enumerable.Max(corners,p=>p.Z)))
 // Rotation of the section box about the world Z axis, in degrees.
 .WriteValue("rotationDeg",Math.Round(Math.Atan2(bb.Transform.BasisX.Y,bb.Transform.BasisX.X)*180.0/Math.PI,2)).EndObject();}
 // Closes activeView; it must come after the optional sectionBox so that object nests inside it.
 sb.EndObject();}
 // Family documents skip base points, true north, level and point cloud counts, and photo
 // stations.
 if (!doc.IsFamilyDocument){
 // Survey/Project base points and True North: the real-world -> project
 // coordinate bridge.
 try{
 // A failure anywhere in this block writes a basePoints message instead, while keys written before
 // the failure stay in the output.
 var sp=BasePoint.GetSurveyPoint(doc); var pbp=BasePoint.GetProjectBasePoint(doc);
 sb.WritePoint("surveyPoint",sp?.Position).WritePoint("projectBasePoint",pbp?.Position);
 var pl=doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
 // The angle is converted from radians to degrees and rounded to 3 places, e.g. π/6 gives 30.
 sb.WriteValue("angleToTrueNorthDeg",Math.Round(pl.Angle*180.0/Math.PI,3));
 }catch(Exception ex){sb.WriteValue("basePoints","not read: "+ex.Message);}
 sb.WriteValue("levels",new FilteredElementCollector(doc).OfClass(typeof(Level)).GetElementCount());
 sb.WriteValue("pointClouds",new FilteredElementCollector(doc).OfClass(typeof(PointCloudInstance)).GetElementCount());
  // A thrown load error leaves photoStations out; the message returned through stationError is not
  // used.
  try{string stationError;sb.WriteValue("photoStations",StationCommands.LoadStations(doc,out stationError).Count);}catch{}
 }
 return ToolDispatcher.TextResponse(sb.EndObject().ToString());
 }
public static PipeResponse GetLevels(Document doc){
 var sb=new JsonWriter().BeginArray(null);
 // Levels are sorted by ascending elevation, so the output runs from the lowest level to the
 // highest whatever order the collector returns.
 foreach(Level lv in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l=>l.Elevation))
 sb.BeginObject(null).WriteValue("id",Units.ElementIdValue(lv.Id)).WriteValue("name",lv.Name).WriteNumber("elevation",lv.Elevation).EndObject();
 return ToolDispatcher.TextResponse(sb.EndArray().ToString());
 }
/// <summary>
 /// Point clouds in the model with their placement transform.
 /// </summary>
 public static PipeResponse GetPointClouds(UIDocument uidoc){
 var doc=uidoc.Document; var view=uidoc.ActiveView; var sb=new JsonWriter().BeginArray(null);
 foreach(PointCloudInstance pc in new FilteredElementCollector(doc).OfClass(typeof(PointCloudInstance)).Cast<PointCloudInstance>()){
 var xf=pc.GetTransform();
 sb.BeginObject(null).WriteValue("id",Units.ElementIdValue(pc.Id)).WriteValue("name",pc.Name).WriteValue("type",doc.GetElement(pc.GetTypeId())?.Name);
 // A failing IsHidden call leaves the key out; with no active view the value written is false.
 try{sb.WriteValue("hiddenInActiveView",view!=null && pc.IsHidden(view));}catch{}
 var bb=pc.get_BoundingBox(null);
 if(bb!=null){sb.WritePoint("min",bb.Min).WritePoint("max",bb.Max);}
 // Rotation comes from the X basis vector in the XY plane, and scale is that vector's length; e.g.
 // basis (0,2,0) gives rotation 90 and scale 2.
 sb.WritePoint("origin",xf.Origin).WriteValue("rotationDeg",Math.Round(Math.Atan2(xf.BasisX.Y,xf.BasisX.X)*180.0/Math.PI,3))
 .WriteValue("scale",Math.Round(xf.BasisX.GetLength(),6)).EndObject();
 }
 return ToolDispatcher.TextResponse(sb.EndArray().ToString());
 }
public static PipeResponse GetElementsInRegion(Document doc, PipeRequest req) {
 var min=Units.ToPoint(req.Need("minX"),req.Need("minY"),req.Need("minZ"));
 var max=Units.ToPoint(req.Need("maxX"),req.Need("maxY"),req.Need("maxZ"));
 // The corners are normalised per axis, so callers may give the two corners in either order; e.g.
 // minX 5 and maxX 2 give lo.X 2 and hi.X 5.
 var lo=new XYZ(Math.Min(min.X,max.X),Math.Min(min.Y,max.Y),Math.Min(min.Z,max.Z));
 var hi=new XYZ(Math.Max(min.X,max.X),Math.Max(min.Y,max.Y),Math.Max(min.Z,max.Z));
 // The limit defaults to 150 and is clamped to 1..1000 before the int cast truncates it; e.g. 0.5
 // becomes 1 and 2.7 becomes 2.
 int limit=(int)Math.Max(1,Math.Min(1000,req.Num("limit",150)));
 var col=new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(new BoundingBoxIntersectsFilter(new Outline(lo,hi)));
 // Optional category filter (names, case-insensitive) so a search can ask
 // "rooms and walls only" instead of pulling families/text/etc. If no name
 // matches a category of the model, that is reported rather than silently
 // returning every category.
 var categories=req.List("categories");
 if(categories.Count>0){
  var ids=new System.Collections.Generic.List<ElementId>();
  foreach(Category cat in doc.Settings.Categories)
   if(categories.Any(c=>string.Equals(c,cat.Name,StringComparison.OrdinalIgnoreCase)))ids.Add(cat.Id);
  if(ids.Count==0)throw new ArgumentException("No category of this model is named "+string.Join(", ",categories));
  col=col.WherePasses(new ElementMulticategoryFilter(ids));
 }
 var centre=new XYZ((lo.X+hi.X)/2,(lo.Y+hi.Y)/2,(lo.Z+hi.Z)/2);
 // Only model-category elements that are not view-specific and have a bounding box are kept,
 // sorted by the distance from their box centre to the region centre, so the nearest survive when
 // the limit cuts the list.
 var els=col.Where(e=>e.Category!=null&&e.Category.CategoryType==CategoryType.Model&&!e.ViewSpecific)
 .Select(e=>new{e,bb=e.get_BoundingBox(null)}).Where(x=>x.bb!=null)
 .OrderBy(x=>((x.bb.Min+x.bb.Max)/2).DistanceTo(centre)).ToList();
 // count is the full number of matches, while shown is how many are written after the limit.
 var sb=new JsonWriter().BeginObject(null).WriteValue("count",els.Count).WriteValue("shown",Math.Min(limit,els.Count)).BeginArray("elements");
 foreach(var x in els.Take(limit))WriteElementSummary(sb.BeginObject(null),doc,x.e,x.bb).EndObject();
 return ToolDispatcher.TextResponse(sb.EndArray().EndObject().ToString());
 }
/// <summary>Appends identity, type, level, geometry and size fields to an object the caller has opened; the caller also closes it.</summary>
 internal static JsonWriter WriteElementSummary(JsonWriter b,Document doc,Element e,BoundingBoxXYZ bb){
 b.WriteValue("id",Units.ElementIdValue(e.Id)).WriteValue("category",e.Category?.Name);
 var et=doc.GetElement(e.GetTypeId()) as ElementType;
 if(et!=null)b.WriteValue("family",et.FamilyName).WriteValue("type",et.Name);
 // When LevelId is invalid, a parameter looked up by a numeric BuiltInParameter value supplies the
 // element id instead; if that parameter is absent, no level is written.
 var lid=e.LevelId; if(lid==ElementId.InvalidElementId){var lp=e.get_Parameter(unchecked((BuiltInParameter)(-1114000L)));lid=lp==null?ElementId.InvalidElementId:lp.AsElementId();}
 if(lid!=ElementId.InvalidElementId)b.WriteValue("level",doc.GetElement(lid)?.Name);
 if(bb!=null)b.WritePoint("min",bb.Min).WritePoint("max",bb.Max);
 var lc=e.Location as LocationCurve;
 // If a curve read throws, the rest of the curve fields are dropped and fields already written
 // stay.
 if(lc!=null){try{b.WritePoint("start",lc.Curve.GetEndPoint(0)).WritePoint("end",lc.Curve.GetEndPoint(1)).WriteNumber("length",lc.Curve.Length);}catch{}}
 else if(e.Location is LocationPoint lpt)b.WritePoint("point",lpt.Point);
 if(e is Wall w)b.WriteNumber("thickness",w.Width);
 // Each lookup writes only a positive double, so one element can receive the same key from more
 // than one of these calls, depending on which parameters it carries.
 WritePositiveDouble(b,e,unchecked((BuiltInParameter)(-1140225L)),"diameter");WritePositiveDouble(b,e,unchecked((BuiltInParameter)(-1140123L)),"diameter");WritePositiveDouble(b,e,unchecked((BuiltInParameter)(-1114103L)),"diameter");WritePositiveDouble(b,e,unchecked((BuiltInParameter)(-1114101L)),"width");WritePositiveDouble(b,e,unchecked((BuiltInParameter)(-1114102L)),"height");
 WritePositiveDouble(b,e,unchecked((BuiltInParameter)(-1140122L)),"width");WritePositiveDouble(b,e,unchecked((BuiltInParameter)(-1140121L)),"height");
  // The system value is written only when the string is non-empty.
  string sy=e.get_Parameter(unchecked((BuiltInParameter)(-1140324L)))?.AsString(); if(!String.IsNullOrEmpty(sy))b.WriteValue("system",sy);
 return b;
 }
/// <summary>
/// Skips parameters that are absent, unset, not stored as double, or zero or negative.
/// </summary>
static void WritePositiveDouble(JsonWriter b,Element e,BuiltInParameter p,string key){var pa=e.get_Parameter(p);if(pa!=null&&pa.HasValue&&pa.StorageType==StorageType.Double&&pa.AsDouble()>0)b.WriteNumber(key,pa.AsDouble());}
public static PipeResponse GetElementDetails(Document doc, PipeRequest req) {
 // The required id is cast to long, and a missing element throws with the raw id text in the
 // message.
 var el=doc.GetElement(Units.ToElementId((long)req.Need("id")))??throw new ArgumentException("No element with id "+req.Get("id",null));
 var sb=WriteElementSummary(new JsonWriter().BeginObject(null),doc,el,el.get_BoundingBox(null));
 AppendConstructQualityParams(sb,"parameters",el);
 // Type parameters go into a separate object after the instance parameters; an element with no
 // type gets none.
 var et=doc.GetElement(el.GetTypeId()); if(et!=null)AppendConstructQualityParams(sb,"typeParameters",et);
 return ToolDispatcher.TextResponse(sb.EndObject().ToString());
 }
static void AppendConstructQualityParams(JsonWriter sb,string key,Element el){
 sb.BeginObject(key); int n=0;var seen=new System.Collections.Generic.HashSet<string>();
 foreach(Parameter p in el.Parameters){
 // Writing stops at 250 entries; n counts only written entries, so skipped parameters don't use up
 // the cap.
 if(n>=250)break; if(p==null||p.Definition==null||!p.HasValue)continue;
 // The name is recorded before the value is checked, so if the first parameter of a name yields
 // empty text, later parameters with that name are dropped too.
 if(!seen.Add(p.Definition.Name))continue; string v;
 // Strings are read raw, other types use their display text, and a read that throws skips that
 // parameter.
 try{v=p.StorageType==StorageType.String?p.AsString():p.AsValueString();}catch{continue;}
 if(string.IsNullOrEmpty(v))continue; sb.WriteValue(p.Definition.Name,v); n++; }
 sb.EndObject();
 }
 }
}
