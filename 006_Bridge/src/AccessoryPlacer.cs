/*
 * Places real inline pipe accessories from a batch of text lines. Each line is parsed into a pipe
 * id, a point and options. ResolveSymbol finds a Pipe Accessory family type, and PlaceHere, inside
 * its own transaction, inserts the fitting on the pipe, sizes it, aligns and centres it, breaks
 * the pipe and connects both halves to it. A malformed line throws and fails the whole request. A
 * lookup or placement failure is caught and reported per line in the "made" array, so the other
 * lines still go ahead.
 */
namespace Bridge
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using global::Autodesk.Revit.DB;
    using global::Autodesk.Revit.DB.Plumbing;
    using global::Autodesk.Revit.DB.Structure;
    using QuateRix.Protocol;

    /// <summary>make_accessory -> a real pipe fitting (valve, elbow, fitting family) at an
    /// axis point of a real Pipe: the fitting goes in, both its pipe connectors get the
    /// pipe's radius, it is aligned to the pipe and centred on the point, the pipe is cut
    /// there into its two segments with the fitting between (two pipes that really join),
    /// and if the pipe has pipe insulation the fitting gets some too. The accessory line
    /// is "pipeId x y z [| type=Ball Valve : 50mm] [| name=...] [| est]", one or a few
    /// lines, all in one request; the type comes from 'type' or from type= on the line.</summary>
    internal static class AccessoryPlacer
    {
        /// <summary>
        /// Returns JSON with a "made" array holding one object per line (its 1-based index, then an
        /// id and result text, or a "not made" reason), followed by "accessories", the count of
        /// successes.
        /// </summary>
        public static PipeResponse PlaceAccessories(Document doc, PipeRequest rq)
        {
            var kind = rq.Get("type", null);
            // total counts lines seen and doubles as the 1-based index in every message; done
            // counts only accessories that were actually placed.
            var b = new JsonWriter().BeginObject(null).BeginArray("made"); int total = 0; int done = 0;
            var newIds = new System.Collections.Generic.List<ElementId>();
            // Lines are split on newline as well as ';', so no option value can itself contain a
            // ';'.
            var lines = (rq.Get("accessories", null) ?? throw new System.ArgumentException("'accessories' is required"))
                .Split(new[] { '\n', ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => l.Length > 0);
            foreach (var line in lines)
            {
                total++;
                var parts = line.Split('|');
                // The head must be exactly four tokens separated by spaces, tabs or commas, for
                // example "123 1000,2000,0"; the first must parse as a whole number.
                var tok = parts[0].Split(new[] { ' ', '\t', ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length != 4 || !long.TryParse(tok[0], out long pipeInt))
                {
                    throw new System.ArgumentException($"accessory {total}: use 'pipeId x y z [| type=Ball Valve : 50mm] [| name=...] [| est]'");
                }
                var p = Units.ToPoint(Num(tok[1], total), Num(tok[2], total), Num(tok[3], total));
                // An optional family kind and Revit Name.
                string family = kind, revitName = null;
                foreach (var opt in parts.Skip(1).Select(o => o.Trim()).Where(o => o.Length > 0))
                {
                    int eq = opt.IndexOf('=');
                    // An option without '=' uses the whole text as its key with an empty value,
                    // which is how a bare "est" works; a bare "type" sets the family to empty,
                    // which the check below then rejects.
                    var key = (eq < 0 ? opt : opt.Substring(0, eq)).Trim().ToLowerInvariant();
                    var val = eq < 0 ? "" : opt.Substring(eq + 1).Trim();
                    // name= and est accumulate comma-joined in order, so "| name=A | est" gives
                    // "A, estimated".
                    if (key == "type") family = val;
                    else if (key == "name") revitName = (revitName == null ? "" : revitName + ", ") + val;
                    else if (key == "est" || key == "estimated") revitName = (revitName == null ? "" : revitName + ", ") + "estimated";
                    else throw new System.ArgumentException($"accessory {total}: unknown option '{opt}' (type=, name=, est)");
                }
                if (string.IsNullOrWhiteSpace(family)) throw new System.ArgumentException($"accessory {total}: no type (give 'type' or type= on the line)");
                try
                {
                    // A type with no ':' names only the family, which lets PlaceHere try the other
                    // types of that family to match the pipe size.
                    var made = PlaceHere(doc, Units.ToElementId(pipeInt), p, ResolveSymbol(doc, family), family.IndexOf(':') < 0, revitName, out string how);
                    newIds.Add(made); done++;
                    b.BeginObject(null).WriteValue("accessory", total).WriteValue("id", Units.ElementIdValue(made)).WriteValue("result", how).EndObject();
                }
                catch (System.Exception ex) { b.BeginObject(null).WriteValue("accessory", total).WriteValue("result", "not made: " + ex.Message).EndObject(); }
            }
            b.EndArray().WriteValue("accessories", done);
            Log.Write($"make_accessory: {done}/{total}");
            return ToolDispatcher.TextResponse(b.EndObject().ToString());
        }

        /// <summary>
        /// Invariant culture makes '.' the decimal separator whatever the machine locale is; k is
        /// the line index used in the message.
        /// </summary>
        private static double Num(string s, int k)
        {
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                throw new System.ArgumentException($"accessory {k}: '{s}' is not a number");
            return v;
        }

        /// <summary>The family and type named by the agent (family only, or "Family : Type").</summary>
        private static FamilySymbol ResolveSymbol(Document doc, string t)
        {
            // Only types in the Pipe Accessories category are candidates.
            var all = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_PipeAccessory)
                .Cast<FamilySymbol>().ToList();
            if (all.Count == 0) throw new System.InvalidOperationException("the project has no Pipe Accessories family: load one (Insert > Load Family), or use make_object");
            int colon = t.IndexOf(':');
            string name = colon < 0 ? t.Trim() : t.Substring(0, colon).Trim();
            string type = colon < 0 ? null : t.Substring(colon + 1).Trim();
            // With no ':', the first type whose family name contains the text wins, otherwise the
            // first whose type name contains it; with "Family : Type", an exact type name within a
            // matching family is preferred over a partial one, and ties go to collector order.
            FamilySymbol pick = type == null
                ? (all.FirstOrDefault(s => ContainsIgnoreCase(s.FamilyName, name)) ?? all.FirstOrDefault(s => ContainsIgnoreCase(s.Name, name)))
                : (all.FirstOrDefault(s => ContainsIgnoreCase(s.FamilyName, name) && string.Equals(s.Name, type, System.StringComparison.OrdinalIgnoreCase))
                   ?? all.FirstOrDefault(s => ContainsIgnoreCase(s.FamilyName, name) && ContainsIgnoreCase(s.Name, type)));
            // The error lists at most 15 distinct loaded "Family : Type" names.
            if (pick == null) throw new System.ArgumentException($"no Pipe Accessories type like '{t}'; loaded: " + string.Join(", ", all.Select(s => s.FamilyName + " : " + s.Name).Distinct().Take(15)));
            return pick;
        }

        /// <summary>Inserts 'family' on 'pipe' at the axis point nearest to 'p', aligned to
        /// the pipe and centred there, with the pipe cut at that point and the fitting joined
        /// to both halves; returns the accessory and reports how it went.</summary>
        private static ElementId PlaceHere(Document doc, ElementId pipeId, XYZ p,
            FamilySymbol family, bool isDefaultSymbol, string revitName, out string report)
        {
            Pipe? pipe = doc.GetElement(pipeId) as Pipe;
            LocationCurve? loc = pipe?.Location as LocationCurve;
            // Only a pipe whose location is a straight Line is accepted; arcs and other curves are
            // rejected.
            if (pipe == null || loc?.Curve is not Line ln) throw new System.ArgumentException($"{Units.ElementIdValue(pipeId)} is not a straight pipe");
            XYZ a = ln.GetEndPoint(0), b = ln.GetEndPoint(1);
            XYZ ax = (b - a).Normalize();
            // tIn is the signed distance from the start point to the projection of p on the axis,
            // so it may be negative or beyond len0; the fit check further down catches that.
            double tIn = (p - a).DotProduct(ax), len0 = a.DistanceTo(b);
            XYZ foot = a + ax * tIn;
            // The given point may lie off the axis by at most Units.ToFeet(150); the fitting is
            // always placed at the projected point, foot.
            if (foot.DistanceTo(p) > Units.ToFeet(150)) throw new System.ArgumentException($"the point is {Units.ToMillimetres(foot.DistanceTo(p)):0} mm from pipe {Units.ElementIdValue(pipeId)}'s axis");
            // Insulation thickness is read before the break and is 0 when the parameter is absent.
            double pr = pipe.Diameter / 2.0, insul = pipe.get_Parameter(BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS)?.AsDouble() ?? 0;
            Level? lvl = doc.GetElement(pipe.ReferenceLevel?.Id ?? ElementId.InvalidElementId) as Level;
            using (var t = new Transaction(doc, "QuateRix accessory"))
            {
                t.Start();
                if (!family.IsActive) family.Activate();
                // The pipe's reference level, when there is one, hosts the instance.
                FamilyInstance item = lvl != null
                    ? doc.Create.NewFamilyInstance(foot, family, lvl, StructuralType.NonStructural)
                    : doc.Create.NewFamilyInstance(foot, family, StructuralType.NonStructural);
                doc.Regenerate();
                var cs = Conns(item);
                if (cs.Count != 2) throw new System.InvalidOperationException($"'{family.FamilyName} : {family.Name}' has {cs.Count} pipe connectors, an inline accessory needs 2");
                // A connector whose radius cannot be set keeps its size silently; any mismatch is
                // reported later rather than failing.
                foreach (var c in cs) try { c.Radius = pr; } catch (global::Autodesk.Revit.Exceptions.ApplicationException) { }
                doc.Regenerate(); cs = Conns(item);
                // With only a family named, the type of that family whose size comes
                // closest to the pipe's is kept.
                if (isDefaultSymbol && cs.Count == 2 && Math.Abs(cs[0].Radius - pr) > Units.ToFeet(1))
                {
                    double best = Math.Abs(cs[0].Radius - pr);
                    ElementId bestId = item.Symbol.Id;
                    foreach (ElementId fid in family.Family.GetFamilySymbolIds())
                    {
                        if (fid == item.Symbol.Id) continue;
                        var fs = (FamilySymbol)doc.GetElement(fid); if (!fs.IsActive) fs.Activate();
                        item.Symbol = fs;
                        foreach (var c in Conns(item)) try { c.Radius = pr; } catch (global::Autodesk.Revit.Exceptions.ApplicationException) { }
                        doc.Regenerate();
                        var cs2 = Conns(item);
                        if (cs2.Count == 2 && Math.Abs(cs2[0].Radius - pr) < best) { best = Math.Abs(cs2[0].Radius - pr); bestId = fid; }
                    }
                    if (item.Symbol.Id != bestId) { item.Symbol = (FamilySymbol)doc.GetElement(bestId); doc.Regenerate(); }
                    family = item.Symbol; cs = Conns(item);
                }
                // The fitting's axis runs between its two connectors; connectors closer together
                // than Units.ToFeet(5) give no usable direction.
                XYZ dir = cs[1].Origin - cs[0].Origin;
                double span = dir.GetLength();
                if (span < Units.ToFeet(5)) throw new System.InvalidOperationException("the accessory's connectors are at one point");
                dir /= span;
                XYZ mid = (cs[0].Origin + cs[1].Origin) / 2.0;
                XYZ cross = dir.CrossProduct(ax);
                // The fitting is rotated about the axis perpendicular to both directions by the
                // angle between them. When they are exactly opposite, it is turned 180° about Z
                // instead, except on a near-vertical pipe, where no turn is made.
                if (cross.GetLength() > 1e-6) ElementTransformUtils.RotateElement(doc, item.Id, Line.CreateUnbound(mid, cross.Normalize()), dir.AngleTo(ax));
                else if (dir.DotProduct(ax) < 0 && Math.Abs(ax.Z) < 0.99) ElementTransformUtils.RotateElement(doc, item.Id, Line.CreateUnbound(mid, XYZ.BasisZ), Math.PI);
                doc.Regenerate(); cs = Conns(item);
                // Moving the connector midpoint onto foot centres the fitting on the chosen point.
                ElementTransformUtils.MoveElement(doc, item.Id, foot - (cs[0].Origin + cs[1].Origin) / 2.0);
                doc.Regenerate(); cs = Conns(item);
                double half = cs[0].Origin.DistanceTo(cs[1].Origin) / 2.0;
                // Both connectors must stay 20 units inside the pipe ends. Example: on a 1000 mm
                // pipe with a 100 mm accessory (half = 50), tIn must lie between 70 and 930.
                if (tIn - half < Units.ToFeet(20) || tIn + half > len0 - Units.ToFeet(20)) throw new System.InvalidOperationException($"the accessory ({Units.ToMillimetres(2 * half):0} mm long) does not fit on the pipe there: keep it 20 mm+ from the ends");
                report = Math.Abs(cs[0].Radius - pr) > Units.ToFeet(1)
                    ? $"size not matched: the accessory is {Units.ToMillimetres(2 * cs[0].Radius):0} mm on a {Units.ToMillimetres(2 * pr):0} mm pipe; "
                    : "";
                // The break at foot leaves the original pipe as one segment and returns a new pipe
                // for the other.
                var newPipe = (Pipe)doc.GetElement(PlumbingUtils.BreakCurve(doc, pipe.Id, foot));
                var halves = new[] { pipe, newPipe };
                foreach (var p2 in halves)
                {
                    var c = ((LocationCurve)p2.Location).Curve;
                    // fi marks the end of this segment nearest the break. That end is moved onto
                    // the accessory connector nearest the segment's far end, and the original end
                    // order is kept.
                    int fi = c.GetEndPoint(0).DistanceTo(foot) < c.GetEndPoint(1).DistanceTo(foot) ? 0 : 1;
                    XYZ far = c.GetEndPoint(1 - fi);
                    var ac = cs.OrderBy(k => k.Origin.DistanceTo(far)).First();
                    ((LocationCurve)p2.Location).Curve = fi == 0 ? (Curve)Line.CreateBound(ac.Origin, far) : Line.CreateBound(far, ac.Origin);
                    doc.Regenerate();
                    // The segment connector nearest that accessory connector is joined to it,
                    // unless it is already connected.
                    var pc = p2.ConnectorManager.Connectors.Cast<Connector>().OrderBy(k => k.Origin.DistanceTo(ac.Origin)).First();
                    if (!pc.IsConnected) pc.ConnectTo(ac);
                }
                // Insulation is added only when the pipe had some and the fitting has none yet.
                // The type comes from the pipe's own insulation, otherwise from the first pipe
                // insulation type in the document.
                if (insul > 0)
                {
                    IList<ElementId> base_ = InsulationLiningBase.GetInsulationIds(doc, item.Id);
                    if (base_.Count == 0)
                    {
                        var iid = InsulationLiningBase.GetInsulationIds(doc, pipe.Id).Select(id => doc.GetElement(id)?.GetTypeId()).FirstOrDefault(t2 => t2 != null) ?? new FilteredElementCollector(doc).OfClass(typeof(PipeInsulationType)).FirstElementId();
                        if (iid != null && iid != ElementId.InvalidElementId) PipeInsulation.Create(doc, item.Id, iid, insul);
                    }
                }
                // The instance comment records the source pipe and any name/est text.
                item.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set("QuateRix LOD 300; on pipe " + Units.ElementIdValue(pipeId) + (revitName != null ? "; " + revitName : ""));
                // Any exception before this point leaves the transaction uncommitted, and
                // disposing it rolls back the instance and the break.
                t.Commit();
                string fitName = family.FamilyName + " : " + family.Name;
                report += $"{fitName}, {Units.ToMillimetres(2 * half):0} mm long, on pipe {Units.ElementIdValue(pipeId)} (now pipes {Units.ElementIdValue(pipe.Id)} + {Units.ElementIdValue(newPipe.Id)}), connected";
                return item.Id;
            }
        }

        /// <summary>
        /// Only round piping connectors count; an instance without an MEP model yields an empty
        /// list, which PlaceHere rejects as not having 2 connectors.
        /// </summary>
        private static System.Collections.Generic.List<Connector> Conns(FamilyInstance f)
            => f.MEPModel?.ConnectorManager?.Connectors.Cast<Connector>().Where(c => c.Domain == Domain.DomainPiping && c.Shape == ConnectorProfileType.Round).ToList()
               ?? new System.Collections.Generic.List<Connector>();

        /// <summary>
        /// A null source never matches; the comparison is ordinal and ignores case.
        /// </summary>
        internal static bool ContainsIgnoreCase(string source, string word)
            => source != null && source.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
