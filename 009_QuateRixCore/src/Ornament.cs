// Fits editable shapes to a scanned point cloud: sweeps, turned shapes and reliefs.
// Why not a mesh: an ornament is ONE section dragged along a path (or one axis turned), so it
// becomes extrude / revolve - a document you can edit - instead of a polygon soup.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace QuateRix.Core
{
  /// <summary>
  /// Holds no static state. Analyze cleans the cloud, runs each requested fitter on the same
  /// cleaned list and picks one Candidate; each fitter only reads that list and fills in its own
  /// Candidate.
  /// </summary>
  public static class Ornament
  {
    /// <summary>
    /// One fitter's outcome. Kind is "sweep-h", "sweep-v", "revolve" or "relief". A rejected one
    /// still carries what was measured before it was rejected, with the reason in Why.
    /// </summary>
    public sealed class Candidate
    {
      public string Kind;
      public bool Valid;
      public double CoveragePct;
      public double LengthMm;
      public double SectionMm;
      public string Why;        // why it was rejected, or how the section was closed
      /// <summary>
      /// Stays NaN until the fitter gets far enough to measure its fit; after that it is the median
      /// distance in mm of the cleaned points from the fitted shape.
      /// </summary>
      public double ResidualMm = double.NaN;
      public List<string> Estimated = new List<string>();  // what was assumed rather than scanned
      public string Parts;      // the shape command, null when invalid
      public string Obj;        // relief kind: the fitted surface as OBJ text
      /// <summary>
      /// For sweeps and turned shapes this is the vertex count of the final profile; for a relief
      /// it holds the number of triangles written to Obj.
      /// </summary>
      public int ProfilePoints;
      /// <summary>
      /// Set by RevolveFit from the 0.2 % and 99.8 % quantiles along the run; the sweep builders
      /// read them back to place the ends of the run.
      /// </summary>
      internal double AxisLo, AxisHi;     // bounds on the sweep axis
    }

    /// <summary>
    /// Analyze returns this even when nothing fits. In that case Best stays null, Kind stays "none"
    /// and Advice says why.
    /// </summary>
    public sealed class Result
    {
      public Candidate Best;
      public List<Candidate> Tried = new List<Candidate>();
      public string Kind = "none";
      /// <summary>
      /// PointsIn counts triples in, PointsUsed counts what survives cell averaging and the stray
      /// pass, and PointsDropped counts only the stray pass. Points merged into a shared cell count
      /// in neither of the last two.
      /// </summary>
      public int PointsIn, PointsUsed, PointsDropped;
      public double CellMm;
      public double TolMm;
      public double DensityPerDm2;
      public string Advice;     // set when nothing fits: why, and what to ask next
    }

    // xyz: x, y, z triples in mm, z up. hint: "auto" or a kind name. Cleaning: one point per cell,
    // then the strays dropped (see Clean).
    public static Result Analyze(IList<double> xyz, string hint = "auto", double cellMm = 3.0, double tolMm = 0.0)
    {
      // Cells below 1 mm are raised to 1 mm. A trailing value that does not complete a triple is
      // left out of the count.
      var r = new Result { PointsIn = xyz.Count / 3, CellMm = Math.Max(1.0, cellMm) };
      // With no tolerance given it follows the cell: 3 mm for cells up to 3 mm, otherwise the cell
      // size, so 5 mm cells give a 5 mm tolerance.
      r.TolMm = tolMm > 0 ? tolMm : Math.Max(3.0, r.CellMm);
      // Reduces the cloud to one averaged point per occupied cell before anything else looks at
      // it.
      var tab = Aggregated(xyz, r.CellMm);
      int before = tab.Count;
      // The stray radius is three cells, 9 mm with 3 mm cells, and a point needs at least four
      // others within it to stay.
      tab = Clean(tab, r.CellMm * 3.0, 4);
      r.PointsUsed = tab.Count;
      r.PointsDropped = before - tab.Count;
      // Fewer than 60 cleaned points is too little for any fitter, so no fitter runs.
      if (tab.Count < 60)
      {
        r.Advice = "too few scan points in the box (" + tab.Count + " after cleaning): make the box bigger or check the point cloud is shown";
        return r;
      }
      // Normalised here, after cleaning. The local Wants reads this variable when it is called, so
      // it sees the trimmed, lower-case value.
      hint = (hint ?? "auto").Trim().ToLowerInvariant();
      if (Wants("sweep-h")) r.Tried.Add(SweepH(tab, r.CellMm));
      if (Wants("sweep-v")) r.Tried.Add(SweepV(tab, r.CellMm));
      if (Wants("revolve")) r.Tried.Add(Revolve(tab, r.CellMm));
      if (Wants("relief")) r.Tried.Add(Relief(tab, r.CellMm));
      // Reached when the hint names no kind that Wants accepts; a null hint has already become
      // "auto".
      if (r.Tried.Count == 0) throw new ArgumentException("kind: auto, sweep, sweep-h, sweep-v, revolve or relief");

      // Shape fits first; a valid relief is the fallback.
      var reliefOK = r.Tried.FirstOrDefault(c => c.Kind == "relief" && c.Valid);
      r.DensityPerDm2 = Density(tab);
      // The 0.85 weight only ranks sweeps ahead of a turned shape with a slightly lower residual;
      // the tolerance checks below use the unweighted value. With a 3 mm tolerance, sweep-h at 3.4
      // mm ranks as 2.89, ahead of revolve at 3.0, but 3.4 then fails the first check.
      var byResidual = r.Tried.Where(c => c.Valid && c.Kind != "relief")
        .OrderBy(c => c.ResidualMm * (c.Kind.StartsWith("sweep") ? 0.85 : 1.0)).ToList();
      // Any hint other than auto skips the tolerance: the best valid shape of the asked kind wins,
      // however loose.
      if (byResidual.Count > 0 && (byResidual[0].ResidualMm <= r.TolMm || hint != "auto"))
      {
        r.Best = byResidual[0];
      }
      else if (reliefOK != null && (reliefOK.ResidualMm <= r.TolMm * 2.0 || hint != "auto"))
      {
        // A valid relief is allowed up to twice the tolerance, 6 mm with a 3 mm tolerance. It is
        // reached only when the top-ranked shape fit missed the tolerance itself.
        r.Best = reliefOK;
      }
      else if (byResidual.Count > 0 && hint == "auto" && reliefOK == null && byResidual[0].ResidualMm <= r.TolMm * 2.0)
      {
        // Last resort in auto mode when no relief is valid: the top-ranked shape is accepted up to
        // twice the tolerance and the overshoot is recorded. Continuing the example, sweep-h at
        // 3.4 mm passes the 6 mm limit.
        r.Best = byResidual[0];
        r.Best.Estimated.Add("loose fit: " + r.Best.ResidualMm.ToString("0.0") + " mm median off the scan (over the " + r.TolMm.ToString("0.#") + " mm tolerance)");
      }

      if (r.Best != null) r.Kind = r.Best.Kind;
      else r.Advice = "no shape kind fits (free-standing statue or heavy clutter?): phase 1 makes sweeps, turned shapes and reliefs on a flat surface. Make the box tighter round one detail, or ask the user whether a mesh (export_points + make_mesh) is wanted.";
      return r;

      // "sweep" names both directions.
      bool Wants(string kind)
      {
        // Under auto, all four fitters run, in the fixed order sweep-h, sweep-v, revolve, relief.
        return hint == "auto" || hint == kind || (hint == "sweep" && kind.StartsWith("sweep"));
      }
    }

    // One [x, y, z] per occupied cell - the mean of what landed in it, not its centre.
    static List<double[]> Aggregated(IList<double> xyz, double cellMm)
    {
      // Each value holds running sums of x, y and z plus a count; dividing at the end gives the
      // mean.
      var buckets = new Dictionary<long, double[]>();
      // The i + 2 bound stops at the last complete triple.
      for (int i = 0; i + 2 < xyz.Count; i += 3)
      {
        long key = Key(xyz[i], xyz[i + 1], xyz[i + 2], cellMm);
        double[] b;
        if (!buckets.TryGetValue(key, out b)) buckets[key] = b = new double[4];
        b[0] += xyz[i]; b[1] += xyz[i + 1]; b[2] += xyz[i + 2]; b[3]++;
      }
      return buckets.Values.Select(b => new[] { b[0] / b[3], b[1] / b[3], b[2] / b[3] }).ToList();
    }
    // 21 bits per axis packed into a long key.
    static long Key(double x, double y, double z, double cellMm)
    {
      // Masking keeps the low 21 bits of each cell index, so negative indices fit too. Cells
      // exactly 2^21 apart on one axis share a key and are merged.
      long ix = (long)Math.Floor(x / cellMm) & 0x1FFFFF;
      long iy = (long)Math.Floor(y / cellMm) & 0x1FFFFF;
      long iz = (long)Math.Floor(z / cellMm) & 0x1FFFFF;
      return ix | (iy << 21) | (iz << 42);
    }

    // One pass. A point with fewer than `minNeighbours` other points within `cellMm` is a stray.
    // Grid-bucketed so it is linear, not quadratic in points.
    static List<double[]> Clean(List<double[]> tab, double cellMm, int minNeighbours)
    {
      // Points are bucketed at the search radius, so every neighbour within it lies in the 27
      // cells around the point's own cell.
      var grid = new Dictionary<long, List<int>>();
      for (int i = 0; i < tab.Count; i++)
      {
        long key = Key(tab[i][0], tab[i][1], tab[i][2], cellMm);
        List<int> list;
        if (!grid.TryGetValue(key, out list)) grid[key] = list = new List<int>();
        list.Add(i);
      }
      double r2 = cellMm * cellMm;
      var kept = new List<double[]>(tab.Count);
      foreach (var p in tab)
      {
        long ix = (long)Math.Floor(p[0] / cellMm), iy = (long)Math.Floor(p[1] / cellMm), iz = (long)Math.Floor(p[2] / cellMm);
        int near = -1;   // -1: the point itself is found too
        // The loops stop as soon as enough neighbours are found, so in dense areas not all 27
        // cells are scanned.
        for (long dx = -1; dx <= 1 && near < minNeighbours; dx++)
          for (long dy = -1; dy <= 1 && near < minNeighbours; dy++)
            for (long dz = -1; dz <= 1 && near < minNeighbours; dz++)
            {
              // This must pack exactly as Key does, or the lookups miss the buckets built above.
              long k = ((ix + dx) & 0x1FFFFF) | (((iy + dy) & 0x1FFFFF) << 21) | (((iz + dz) & 0x1FFFFF) << 42);
              List<int> list;
              if (!grid.TryGetValue(k, out list)) continue;
              foreach (int i in list)
              {
                var q = tab[i];
                double ex = q[0] - p[0], ey = q[1] - p[1], ez = q[2] - p[2];
                if (ex * ex + ey * ey + ez * ez <= r2) if (++near >= minNeighbours) break;
              }
            }
        // Strays are judged against the full list, so dropping one never lowers another point's
        // count within this pass.
        if (near >= minNeighbours) kept.Add(p);
      }
      return kept;
    }

    // Points per dm2 of occupied surface, counted in 10 mm cells.
    static double Density(List<double[]> tab)
    {
      var cells = new HashSet<long>(tab.Select(p => Key(p[0], p[1], p[2], 10.0)));
      // A 10 mm cell stands for 1 cm², a hundredth of a dm². For example, 500 points over 200
      // occupied cells give 500 / 2 = 250 points per dm². The cells are cubes, so a surface
      // crossing stacked cells counts each one.
      return cells.Count == 0 ? 0.0 : (double)tab.Count / (cells.Count / 100.0);
    }

    // Sweep along a horizontal run: the run is the direction of most spread in plan, the
    // section lies in the vertical plane across it.
    static Candidate SweepH(List<double[]> tab, double cellMm)
    {
      var c = new Candidate { Kind = "sweep-h" };
      double cx = tab.Average(p => p[0]), cy = tab.Average(p => p[1]);
      double sxx = 0, syy = 0, sxy = 0;
      foreach (var p in tab) { double x = p[0] - cx, y = p[1] - cy; sxx += x * x; syy += y * y; sxy += x * y; }
      // Closed-form principal direction of the 2x2 plan covariance; theta is the angle of the
      // larger-variance axis.
      double theta = 0.5 * Math.Atan2(2 * sxy, sxx - syy);     // axis of most spread = the run
      double ax = Math.Cos(theta), ay = Math.Sin(theta);
      double lx = -ay, ly = ax;                                // across the run

      // Maps each point to (along the run, across it, height). In RevolveFit the second coordinate
      // is then the across offset from the centroid and the third is the raw z.
      if (!RevolveFit(tab.Select(p => (along: (p[0] - cx) * ax + (p[1] - cy) * ay,
                                       lat: (p[0] - cx) * lx + (p[1] - cy) * ly,
                                       up: p[2])).ToList(), cellMm, c, out var prof)) return c;
      double u0 = c.AxisLo, u1 = c.AxisHi;

      var sb = new StringBuilder();
      // Writes the run's two plan endpoints (centroid plus the axis times each quantile end), then
      // the section as (across, height) pairs, each rounded by F.
      sb.Append("side ").Append(F(cx + ax * u0)).Append(' ').Append(F(cy + ay * u0))
        .Append(' ').Append(F(cx + ax * u1)).Append(' ').Append(F(cy + ay * u1)).Append(" : ");
      sb.Append(string.Join(", ", prof.Select(q => F(q.Item1) + " " + F(q.Item2))));
      sb.Append(" | name=ornament profile");
      // The flag reflects only what RevolveFit recorded. A loose-fit note added later by Analyze
      // does not reach this text.
      if (c.Estimated.Count > 0) sb.Append(" | est");
      c.Parts = sb.ToString();
      return c;
    }

    // Sweep up a vertical run: the section lies in plan, the run is the height.
    static Candidate SweepV(List<double[]> tab, double cellMm)
    {
      var c = new Candidate { Kind = "sweep-v" };
      double cx = tab.Average(p => p[0]), cy = tab.Average(p => p[1]);
      double sxx = 0, syy = 0, sxy = 0;
      foreach (var p in tab) { double x = p[0] - cx, y = p[1] - cy; sxx += x * x; syy += y * y; sxy += x * y; }
      double theta = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
      double ax = Math.Cos(theta), ay = Math.Sin(theta);

      // Here the run is z. The section coordinates are the offsets from the centroid along and
      // across the main plan axis.
      if (!RevolveFit(tab.Select(p => (along: p[2], up: (p[0] - cx) * ax + (p[1] - cy) * ay, lat: -(p[0] - cx) * ay + (p[1] - cy) * ax)).ToList(), cellMm, c, out var prof))
        return c;
      var sb = new StringBuilder();
      // Writes the base height and the height of the run. The section is then turned back into
      // world x, y by rotating the plan offsets by theta and adding the centroid.
      sb.Append("ext ").Append(F(c.AxisLo)).Append(' ').Append(F(c.AxisHi - c.AxisLo)).Append(" : ");
      sb.Append(string.Join(", ", prof.Select(q => F(cx + q.Item1 * ax - q.Item2 * ay) + " " + F(cy + q.Item1 * ay + q.Item2 * ax))));
      sb.Append(" | name=ornament profile");
      if (c.Estimated.Count > 0) sb.Append(" | est");
      c.Parts = sb.ToString();
      return c;
    }

    // Fits the section of a straight run; tab holds (along the run, across, up) per point.
    // A wall and a ceiling or floor behind the moulding are found and cut away, the rest is
    // binned by angle round a centre into 120 sectors of 3 deg, and the median radius per
    // sector gives the outline. Its largest gap is closed onto the wall / ceiling when there is one.
    static bool RevolveFit(List<(double, double, double)> tab, double cellMm, Candidate c, out List<(double, double)> prof)
    {
      prof = null;
      var along = tab.Select(p => p.Item1).OrderBy(v => v).ToList();
      // The 0.2 % and 99.8 % quantiles trim stray points off the ends of the run. Q with a
      // fraction needs these lists sorted.
      double a0 = Q(along, 0.002), a1 = Q(along, 0.998), length = a1 - a0;
      var us = tab.Select(p => p.Item2).OrderBy(v => v).ToList();
      var vs = tab.Select(p => p.Item3).OrderBy(v => v).ToList();
      double u0 = Q(us, 0.02), u1 = Q(us, 0.98), v0 = Q(vs, 0.02), v1 = Q(vs, 0.98);
      // The section size is the larger of the 2 %–98 % spreads across and up.
      double section = Math.Max(u1 - u0, v1 - v0);
      c.LengthMm = length;
      c.SectionMm = section;
      c.AxisLo = a0;
      c.AxisHi = a1;
      // Needs at least 100 mm and 2.5 sections, so a 120 mm section needs a run of 300 mm.
      if (length < 100.0 || length < 2.5 * section)
      {
        c.Why = string.Format("not a straight run: {0:0} mm long for a {1:0} mm section (needs 2.5 x)", length, section);
        return false;
      }

      // Points within 1.5 cells of a found wall or ceiling count as that surface, not as moulding.
      double band = 1.5 * cellMm;
      int wallSide, floorSide;
      // The wall is searched on the across coordinate with its spread taken in height; the ceiling
      // / floor is searched the other way round.
      double? wall = FlatAt(tab.Select(p => (p.Item2, p.Item3)).ToList(), u0, u1, band, cellMm, out wallSide);
      double? floor = FlatAt(tab.Select(p => (p.Item3, p.Item2)).ToList(), v0, v1, band, cellMm, out floorSide);
      var body = tab.Where(p => (!wall.HasValue || Math.Abs(p.Item2 - wall.Value) > band)
                             && (!floor.HasValue || Math.Abs(p.Item3 - floor.Value) > band)).ToList();
      if (body.Count < 30)
      {
        c.Why = "only the wall / ceiling is in the box, no moulding";
        return false;
      }

      var bu = body.Select(p => p.Item2).OrderBy(v => v).ToList();
      var bv = body.Select(p => p.Item3).OrderBy(v => v).ToList();
      // With a wall, the centre sits two cells off it into the section, on the side FlatAt
      // reports. With neither surface, it is the middle of the body's 2 %–98 % range.
      double ucen = wall.HasValue ? wall.Value + wallSide * 2 * cellMm : (Q(bu, 0.02) + Q(bu, 0.98)) / 2.0;
      double vcen = floor.HasValue ? floor.Value + floorSide * 2 * cellMm : (Q(bv, 0.02) + Q(bv, 0.98)) / 2.0;
      // With only one surface found, the other coordinate of the centre is the body's median.
      if (wall.HasValue && !floor.HasValue) vcen = Q(bv);
      if (floor.HasValue && !wall.HasValue) ucen = Q(bu);

      // Median radius per (slice along the run, sector), then the median over the slices.
      int slices = (int)Math.Max(10.0, Math.Min(400.0, length / (3.0 * cellMm)));
      var cells = new Dictionary<int, List<double>>();
      foreach (var p in body)
      {
        if (p.Item1 < a0 || p.Item1 > a1) continue;
        int s = Math.Min(slices - 1, (int)((p.Item1 - a0) / length * slices));
        double du = p.Item2 - ucen, dv = p.Item3 - vcen;
        // Packs slice and sector into one key; the sector is recovered later with % 120.
        int key = s * 120 + Sector(Math.Atan2(dv, du), 120);
        List<double> list;
        if (!cells.TryGetValue(key, out list)) cells[key] = list = new List<double>();
        list.Add(Math.Sqrt(du * du + dv * dv));
      }
      var perSector = new List<double>[120];
      for (int k = 0; k < 120; k++) perSector[k] = new List<double>();
      // Each (slice, sector) cell contributes only its own median radius, so a crowded slice
      // weighs no more than a sparse one.
      foreach (var kv in cells) perSector[kv.Key % 120].Add(Q(kv.Value));
      var radius = new double[120];
      int seen = 0;
      for (int k = 0; k < 120; k++)
      {
        // A sector counts only if enough slices saw it: at least 3, or 15 % of the slices, which
        // is 10 of 66.
        radius[k] = perSector[k].Count >= Math.Max(3.0, 0.15 * slices) ? Q(perSector[k]) : double.NaN;
        if (!double.IsNaN(radius[k])) seen++;
      }
      c.CoveragePct = 100.0 * seen / 120.0;
      // At least 12 sectors, 36 degrees of outline, must be seen.
      if (seen < 12)
      {
        c.Why = string.Format("the section is seen over only {0} deg", seen * 3);
        return false;
      }

      // The residual is the median distance of each body point from the radius of its sector.
      // Points in unseen sectors are left out; points beyond the trimmed run ends are included.
      var resid = new List<double>();
      foreach (var p in body)
      {
        double du = p.Item2 - ucen, dv = p.Item3 - vcen;
        double r = radius[Sector(Math.Atan2(dv, du), 120)];
        if (!double.IsNaN(r)) resid.Add(Math.Abs(Math.Sqrt(du * du + dv * dv) - r));
      }
      c.ResidualMm = Q(resid);

      // Start the outline just after its largest gap.
      var filled = Enumerable.Range(0, 120).Where(k => !double.IsNaN(radius[k])).ToList();
      int start = 0, gap = 0;
      for (int k = 0; k < filled.Count; k++)
      {
        // Steps between neighbouring seen sectors, wrapping past 119 to 0; a single seen sector
        // gives a step of 120. The largest step is the gap, and the outline starts at the sector
        // after it. For example, seen sectors 10..50 and 100..110 give steps of 50 and 20, so the
        // outline runs 100..110 and then 10..50.
        int step = (filled[(k + 1) % filled.Count] - filled[k] + 120) % 120;
        if (step == 0) step = 120;
        if (step > gap) { gap = step; start = (k + 1) % filled.Count; }
      }
      var outline = new List<(double, double)>();
      for (int k = 0; k < filled.Count; k++)
      {
        int s = filled[(start + k) % filled.Count];
        // Angle of the sector's centre, the inverse of Sector: sector 60 centres at 1.5 degrees.
        double ang = (s + 0.5) * 2.0 * Math.PI / 120.0 - Math.PI;
        outline.Add((ucen + radius[s] * Math.Cos(ang), vcen + radius[s] * Math.Sin(ang)));
      }
      // Drops outline points within a third of a cell (at least 0.5 mm) of the line through the
      // kept ones. demandEnough is off so the count check below can reject a short result.
      outline = Simplify(outline, Math.Max(0.5, cellMm / 3.0), false);
      if (outline.Count < 3)
      {
        c.Why = "the section has too few points left";
        return false;
      }

      int missing = 120 - seen;
      // A gap over 3 means at least three unseen sectors between the outline's ends. Only then,
      // and only with a surface behind it, are the ends joined across that surface.
      if (gap > 3 && (wall.HasValue || floor.HasValue))
      {
        bool lastOnWall, firstOnWall;
        var lastEnd = Snap(outline[outline.Count - 1], out lastOnWall);
        var firstEnd = Snap(outline[0], out firstOnWall);
        outline.Add(lastEnd);
        // When one end lands on the wall and the other on the ceiling / floor, the corner where
        // the two meet is inserted so the closure follows both surfaces.
        if (wall.HasValue && floor.HasValue && lastOnWall != firstOnWall) outline.Add((wall.Value, floor.Value));
        outline.Add(firstEnd);
        c.Why = "closed onto the " + string.Join(" and ", new[] { wall.HasValue ? "wall" : null, floor.HasValue ? "ceiling / floor" : null }.Where(t => t != null)) + " behind it";
      }
      else if (missing > 0)
      {
        // Integer percentage, rounded down: 30 unseen sectors give 25 %.
        c.Estimated.Add(string.Format("{0} % of the section outline not scanned: closed straight", missing * 100 / 120));
      }

      prof = outline;
      c.ProfilePoints = outline.Count;
      c.Valid = true;
      return true;

      // Projects an end of the outline onto the nearer of wall and ceiling / floor.
      (double, double) Snap((double, double) p, out bool onWall)
      {
        // An absent surface counts as infinitely far, so with one surface both ends go to it. A
        // tie goes to the wall.
        double toWall = wall.HasValue ? Math.Abs(p.Item1 - wall.Value) : double.MaxValue;
        double toFloor = floor.HasValue ? Math.Abs(p.Item2 - floor.Value) : double.MaxValue;
        onWall = toWall <= toFloor;
        if (!onWall) return (p.Item1, floor.Value);
        return (wall.Value, p.Item2);
      }
    }

    // A wall or ceiling behind the moulding: a slab of points within `tol` of one position near
    // either end of [lo, hi] that spreads at least 25 mm the other way. Returns the slab's
    // position; `side` points from it into the section.
    static double? FlatAt(List<(double, double)> pts, double lo, double hi, double tol, double step, out int side)
    {
      side = 0;
      double span = hi - lo;
      // A range under four tolerances is too thin to hold a surface and a section in front of it.
      if (span < 4 * tol) return null;
      var sorted = pts.Select(p => p.Item1).OrderBy(v => v).ToArray();
      double? best = null; int bestCount = 0;
      foreach (int dir in new[] { -1, 1 })
      {
        // Tries positions from each end inward, one step at a time, across the outer quarter of
        // the range.
        for (int k = 0; k * step <= 0.25 * span; k++)
        {
          double at = dir < 0 ? lo + k * step : hi - k * step;
          int from = LowerBound(sorted, at - tol);
          // Binary searches on the sorted positions count the points within tol of the tried
          // position. The epsilon keeps a point lying exactly at + tol inside.
          int count = LowerBound(sorted, at + tol + 1e-9) - from;
          // A slab needs at least 10 % of all points and must beat the best count so far from
          // either end. On equal counts, the first one found stays.
          if (count < 0.1 * pts.Count || count <= bestCount) continue;
          var spread = pts.Where(p => Math.Abs(p.Item1 - at) <= tol).Select(p => p.Item2).OrderBy(v => v).ToList();
          if (Q(spread, 0.95) - Q(spread, 0.05) < 25.0) continue;
          // The reported position is the median of the slab's own points, not the tried position.
          best = Q(pts.Where(p => Math.Abs(p.Item1 - at) <= tol).Select(p => p.Item1).ToList());
          // A slab found from the low end gives side +1, so the section lies towards higher
          // values; a slab from the high end gives -1.
          bestCount = count; side = -dir;
        }
      }
      return best;
    }

    static int LowerBound(double[] sorted, double v)
    {
      int a = 0, b = sorted.Length;
      // Returns the first index whose value is not below v, or the array length when every value
      // is below.
      while (a < b) { int m = (a + b) / 2; if (sorted[m] < v) a = m + 1; else b = m; }
      return a;
    }

    /// <summary>
    /// Maps an angle in [-π, π] to 0..sectors-1, clamping so that π lands in the last sector. With
    /// 120 sectors, angle 0 maps to sector 60.
    /// </summary>
    static int Sector(double a, int sectors) => Math.Max(0, Math.Min(sectors - 1, (int)((a + Math.PI) / (2 * Math.PI) * sectors)));

    static Candidate Revolve(List<double[]> tab, double cellMm)
    {
      var c = new Candidate { Kind = "revolve" };
      var zs = tab.Select(p => p[2]).OrderBy(v => v).ToList();
      double zlo = Q(zs, 0.002), zhi = Q(zs, 0.998), length = zhi - zlo;
      // Slices are at least three cells thick, or 1/200 of the height for tall scans: 9 mm for 3
      // mm cells up to 1.8 m.
      double h = Math.Max(3.0 * cellMm, length / 200.0);    // slice height for the axis fit

      // The axis: the median of the circle centres fitted per height slice, or one fit over all.
      var centresX = new List<double>();
      var centresY = new List<double>();
      foreach (var g in tab.GroupBy(p => (int)Math.Floor((p[2] - zlo) / h)))
      {
        var slice = g.ToList();
        double sx, sy, sr, srms;
        // A slice counts only with 12 points, a radius of at least 3 mm and an rms no worse than 3
        // mm or 15 % of its radius, which is 6 mm at a 40 mm radius.
        if (slice.Count >= 12 && Circle(slice, out sx, out sy, out sr, out srms) && sr >= 3.0 && srms <= Math.Max(3.0, 0.15 * sr))
        {
          centresX.Add(sx);
          centresY.Add(sy);
        }
      }
      double cx, cy;
      // Three good slices give a median centre, taken separately in x and y. Fewer fall back to
      // one circle fitted over every point.
      if (centresX.Count >= 3)
      {
        cx = Q(centresX);
        cy = Q(centresY);
      }
      else
      {
        double r0, rms0;
        if (!Circle(tab, out cx, out cy, out r0, out rms0)) { c.Why = "no circle found round a vertical axis"; return c; }
      }

      var pol = tab.Select(p => (r: Math.Sqrt((p[0] - cx) * (p[0] - cx) + (p[1] - cy) * (p[1] - cy)), z: p[2], ang: Math.Atan2(p[1] - cy, p[0] - cx))).ToList();
      var occupied = new HashSet<int>(pol.Select(p => Sector(p.ang, 36)));
      c.CoveragePct = 100.0 * occupied.Count / 36.0;
      // The 99.5 % radius is the outer size; twice it is reported as the section.
      double outerQ = Q(pol.Select(p => p.r).OrderBy(v => v).ToList(), 0.995);
      c.LengthMm = length; c.SectionMm = 2 * outerQ;
      // Needs 9 of the 36 ten-degree sectors, 90 degrees round the axis.
      if (occupied.Count < 9) { c.Why = "seen over only " + (occupied.Count * 10) + " deg round the axis (needs 90)"; return c; }
      if (outerQ < 5.0) { c.Why = "no radius"; return c; }

      // For each ten-degree sector with at least eight points, its 98 % radius; a round shape
      // gives nearly the same value in every sector.
      var roundness = pol.GroupBy(p => Sector(p.ang, 36)).Where(g => g.Count() >= 8)
        .Select(g => Q(g.Select(p => p.r).OrderBy(v => v).ToList(), 0.98))
        .OrderBy(v => v).ToList();
      if (roundness.Count >= 6)
      {
        double lo = Q(roundness, 0.1), hi = Q(roundness, 0.9);
        // The 10 %–90 % spread of those radii may not exceed three cells or 6 % of the larger
        // value, which is 9 mm for 3 mm cells and a 100 mm radius.
        if (hi - lo > Math.Max(3.0 * cellMm, 0.06 * hi)) { c.Why = "not round in plan: outer radius " + lo.ToString("0") + " to " + hi.ToString("0") + " mm round the axis"; return c; }
      }

      // Tall shapes: radius per height. Flat ones: height per radius.
      var prof = new List<(double, double)>();
      var resid = new List<double>();
      // A shape at least 0.6 radii tall is profiled as radius per height, a flatter one as height
      // per radius, so the bins run along the longer direction.
      if (length >= 0.6 * outerQ)
      {
        int heights = (int)Math.Max(10, Math.Min(300, length / cellMm));
        var bins = new List<double>[heights];
        foreach (var p in pol)
        {
          if (p.z < zlo || p.z > zhi) continue;
          int hb = Math.Min(heights - 1, (int)((p.z - zlo) / length * heights));
          (bins[hb] ?? (bins[hb] = new List<double>())).Add(p.r);
        }
        for (int hb = 0; hb < heights; hb++)
          if (bins[hb] != null && bins[hb].Count >= 4)
          {
            double r = Q(bins[hb]);
            // Takes the median radius of bins with at least four points and leaves out radii of 1
            // mm or less. Points are (radius, height), in increasing height.
            if (r > 1.0) prof.Add((r, zlo + (hb + 0.5) * length / heights));
          }
        foreach (var p in pol)
        {
          // Swapped to (height, radius) so Interp can walk the profile by height.
          double r = Interp(prof.Select(q => (q.Item2, q.Item1)).ToList(), p.z);
          if (!double.IsNaN(r)) resid.Add(Math.Abs(p.r - r));
        }
      }
      else
      {
        int heights = (int)Math.Max(10, Math.Min(300, outerQ / cellMm));
        var bins = new List<double>[heights];
        foreach (var p in pol)
        {
          if (p.r > outerQ) continue;
          int hb = Math.Min(heights - 1, (int)(p.r / outerQ * heights));
          (bins[hb] ?? (bins[hb] = new List<double>())).Add(p.z);
        }
        for (int hb = 0; hb < heights; hb++)
          if (bins[hb] != null && bins[hb].Count >= 4) prof.Add(((hb + 0.5) * outerQ / heights, Q(bins[hb])));
        if (prof.Count >= 2)
        {
          // Nothing passes the rim height on the side the profile rises to.
          double rim = prof[prof.Count - 1].Item2;
          bool below = prof.Average(t => t.Item2) < rim;
          prof = prof.Select(q => (q.Item1, below ? Math.Min(q.Item2, rim) : Math.Max(q.Item2, rim))).ToList();
        }
        foreach (var p in pol)
        {
          double ez = Interp(prof, p.r);
          if (!double.IsNaN(ez)) resid.Add(Math.Abs(p.z - ez));
        }
      }

      // The residuals above were measured against the binned profile, before this simplification.
      prof = Simplify(prof.Select(p => (p.Item1, p.Item2)).ToList(), Math.Max(0.5, cellMm / 3), false);
      if (prof.Count < 2 || resid.Count == 0) { c.Why = "too few profile points"; return c; }
      c.ResidualMm = Q(resid);
      c.ProfilePoints = prof.Count;
      if (occupied.Count < 36) c.Estimated.Add("seen over " + (occupied.Count * 10) + " deg round the axis: the back is the same turned shape (assumed)");

      var sb = new StringBuilder();
      // Writes the axis position in plan, then (radius, height) pairs.
      sb.Append("rev ").Append(F(cx)).Append(' ').Append(F(cy)).Append(" : ");
      sb.Append(string.Join(", ", prof.Select(f => F(f.Item1) + " " + F(f.Item2))));
      sb.Append(" | name=ornament turned");
      if (c.Estimated.Count > 0) sb.Append(" | est");
      c.Parts = sb.ToString();
      c.Valid = true;
      return c;
    }

    static double Interp(List<(double, double)> prof, double z)
    {
      // Linear interpolation over a list ascending in its first value. Values beyond either end
      // take that end's second value, and equal first values give the earlier point. Only an empty
      // list gives NaN.
      if (prof.Count == 0) return double.NaN;
      if (z <= prof[0].Item1) return prof[0].Item2;
      for (int i = 1; i < prof.Count; i++)
        if (z <= prof[i].Item1)
        {
          double a = prof[i - 1].Item1, b = prof[i].Item1;
          double u = b > a ? (z - a) / (b - a) : 0.0;
          return prof[i - 1].Item2 + u * (prof[i].Item2 - prof[i - 1].Item2);
        }
      return prof[prof.Count - 1].Item2;
    }

    // Algebraic circle fit in plan: centre, radius and the rms distance of the points off the
    // circle. Returns false for a collinear set (det near 0) or no radius.
    static bool Circle(List<double[]> pts, out double cx, out double cy, out double r, out double rmse)
    {
      cx = cy = r = rmse = 0.0;
      double mx = pts.Average(p => p[0]), my = pts.Average(p => p[1]);
      // Works on offsets from the mean point. sxz, syz, sxzz and syxz hold Σu³, Σv³, Σuv² and
      // Σu²v, the right-hand side of the 2x2 system solved below for the centre offset.
      double sxx = 0, syy = 0, sxy = 0, sxz = 0, syz = 0, sxzz = 0, syxz = 0;
      foreach (var p in pts)
      {
        double u = p[0] - mx, v = p[1] - my;
        sxx += u * u; syy += v * v; sxy += u * v; sxz += u * u * u; syz += v * v * v;
        sxzz += u * v * v; syxz += v * u * u;
      }
      double det = sxx * syy - sxy * sxy;
      // An absolute determinant below 1e-9 is treated as collinear.
      if (Math.Abs(det) < 1e-9) return false;
      double rhs1 = 0.5 * (sxz + sxzz), rhs2 = 0.5 * (syz + syxz);
      cx = (rhs1 * syy - rhs2 * sxy) / det;
      cy = (sxx * rhs2 - sxy * rhs1) / det;
      // The radius squared is the centre offset squared plus the mean squared distance of the
      // points from their mean.
      r = Math.Sqrt(cx * cx + cy * cy + (sxx + syy) / pts.Count);
      cx += mx; cy += my;
      double ss = 0, ra = r, cxa = cx, cya = cy;
      foreach (var p in pts)
      {
        double d = Math.Sqrt((p[0] - cxa) * (p[0] - cxa) + (p[1] - cya) * (p[1] - cya)) - ra;
        ss += d * d;
      }
      // The rms is the geometric distance off the circle, not the algebraic residual of the fit.
      rmse = Math.Sqrt(ss / pts.Count);
      return !double.IsNaN(r) && r > 0;
    }

    static Candidate Relief(List<double[]> tab, double cellMm)
    {
      var c = new Candidate { Kind = "relief" };
      double x0 = tab.Average(p => p[0]), y0 = tab.Average(p => p[1]), z0 = tab.Average(p => p[2]);
      // Covariance of the offsets; eigendecomposition by Jacobi rotation (3x3 is all we need).
      var m = new double[3, 3];
      foreach (var p in tab)
      {
        var d = new[] { p[0] - x0, p[1] - y0, p[2] - z0 };
        for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] += d[i] * d[j];
      }
      // The columns of evec are eigenvectors; eval holds the matching spreads, scaled by the point
      // count.
      EigenSymmetric(m, out var eval, out var evec);
      var order = Enumerable.Range(0, 3).OrderByDescending(i => eval[i]).ToArray();

      // Plane frame: ex/ey the two largest spreads in the plane, ez the depth off it.
      double[] ex = Col(evec, order[0]), ey = Col(evec, order[1]);
      // Taking the two largest spreads puts ex and ey in the surface; their cross product ez then
      // points across it.
      double[] ez = Cross(ex, ey);

      var pts = tab.Select(p =>
      {
        var d = new[] { p[0] - x0, p[1] - y0, p[2] - z0 };
        return (a: Dot(d, ex), b: Dot(d, ey), d: Dot(d, ez));
      }).ToList();

      // Face outward: most points lie on the wall, so the mean depth lies above the median.
      var depths = pts.Select(p => p.d).OrderBy(v => v).ToList();
      // Relief depth is skewed towards the viewer: the flat wall holds most points, so a mean
      // below the median means ez points into the wall.
      if (depths.Average() < Q(depths))
      {
        ez = ez.Select(v => -v).ToArray();
        // Flipping ey together with ez keeps the frame right-handed, so the faces keep their
        // winding.
        ey = ey.Select(v => -v).ToArray();
        pts = pts.Select(p => (a: p.a, b: -p.b, d: -p.d)).ToList();
        depths = pts.Select(p => p.d).OrderBy(v => v).ToList();
      }
      // The 1 % depth stands for the wall plane; the back of the mesh is built there.
      double lo = Q(depths, 0.01);
      double span = Q(depths, 0.99) - lo;

      var alongA = pts.Select(p => p.a).OrderBy(v => v).ToList();
      var alongB = pts.Select(p => p.b).OrderBy(v => v).ToList();
      double aLo = Q(alongA, 0.002), aHi = Q(alongA, 0.998);
      double bLo = Q(alongB, 0.002), bHi = Q(alongB, 0.998);
      c.LengthMm = Math.Max(aHi - aLo, bHi - bLo);
      c.SectionMm = span;
      // A depth over half the narrower extent is rejected, for example 120 mm deep over 300 by 200
      // mm.
      if (span > 0.5 * Math.Min(aHi - aLo, bHi - bLo))
      { c.Why = "not on a flat surface: " + span.ToString("0") + " mm deep for " + Math.Min(aHi - aLo, bHi - bLo).ToString("0") + " mm across"; return c; }

      // Height field over the plane, at most 120 cells along the longer side.
      double gridCell = Math.Max(2.0 * cellMm, Math.Max(aHi - aLo, bHi - bLo) / 120.0);
      int nx = Math.Max(2, (int)Math.Ceiling((aHi - aLo) / gridCell));
      int ny = Math.Max(2, (int)Math.Ceiling((bHi - bLo) / gridCell));
      var sums = new List<double>[nx, ny];
      foreach (var p in pts)
      {
        if (p.a < aLo || p.a > aHi || p.b < bLo || p.b > bHi)
          continue;
        int ix = Math.Min(nx - 1, (int)((p.a - aLo) / gridCell));
        int iy = Math.Min(ny - 1, (int)((p.b - bLo) / gridCell));
        (sums[ix, iy] ?? (sums[ix, iy] = new List<double>())).Add(p.d);
      }
      var depth = new double[nx, ny];
      int filled = 0, holes = 0;
      for (int ix = 0; ix < nx; ix++)
        for (int iy = 0; iy < ny; iy++)
          if (sums[ix, iy] != null && sums[ix, iy].Count > 0) { depth[ix, iy] = Math.Max(lo + 0.5, Q(sums[ix, iy])); filled++; }
          else { depth[ix, iy] = double.NaN; holes++; }
      c.CoveragePct = 100.0 * filled / (nx * ny);
      if (filled < 0.3 * nx * ny) { c.Why = "only " + c.CoveragePct.ToString("0") + " % of the surface scanned"; return c; }

      // Each pass fills every hole that has a filled neighbour with the mean of those neighbours,
      // reading only the previous pass's grid. Since at least 30 % of the cells are filled, nx +
      // ny passes reach every hole.
      for (int pass = 0; pass < nx + ny && holes > 0; pass++)
      {
        var next = (double[,])depth.Clone();
        for (int ix = 0; ix < nx; ix++)
          for (int iy = 0; iy < ny; iy++)
            if (double.IsNaN(depth[ix, iy]))
            {
              double s = 0; int n = 0;
              for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                {
                  int a = ix + dx, b = iy + dy;
                  if (a < 0 || b < 0 || a >= nx || b >= ny || double.IsNaN(depth[a, b])) continue;
                  s += depth[a, b]; n++;
                }
              if (n > 0) { next[ix, iy] = s / n; holes--; }
            }
        depth = next;
      }

      var resid = new List<double>();
      // Each scanned point is compared with its cell's final depth, including the 0.5 mm clamp.
      for (int ix = 0; ix < nx; ix++)
        for (int iy = 0; iy < ny; iy++)
          if (sums[ix, iy] != null) foreach (var d in sums[ix, iy]) resid.Add(Math.Abs(d - depth[ix, iy]));
      c.ResidualMm = Q(resid);
      if (filled < nx * ny) c.Estimated.Add((100.0 - c.CoveragePct).ToString("0") + " % of the relief not scanned: filled from its neighbours");
      c.Estimated.Add("the back is a flat face on the wall plane");

      // Vertices follow in this order: the nx·ny grid, then the ring copies on the wall plane,
      // then one back centre.
      var obj = new StringBuilder("o QuateRix relief\n");
      for (int ix = 0; ix < nx; ix++)
        for (int iy = 0; iy < ny; iy++)
          Vertex(World(aLo + (ix + 0.5) * gridCell, bLo + (iy + 0.5) * gridCell, depth[ix, iy]));
      // Boundary ring in grid order: first row, last column, last row reversed, first column
      // reversed - each edge once. Its copy on the wall plane closes the back.
      var ring = new List<(int, int)>();
      // For nx 3 and ny 2 the ring is (0,0), (1,0), (2,0), (2,1), (1,1), (0,1): 2·(nx−1) +
      // 2·(ny−1) cells, each listed once.
      for (int ix = 0; ix < nx - 1; ix++) ring.Add((ix, 0));
      for (int iy = 0; iy < ny - 1; iy++) ring.Add((nx - 1, iy));
      for (int ix = nx - 1; ix > 0; ix--) ring.Add((ix, ny - 1));
      for (int iy = ny - 1; iy > 0; iy--) ring.Add((0, iy));
      int firstRing = nx * ny + 1;   // OBJ is 1-based
      foreach (var g in ring)
        Vertex(World(aLo + (g.Item1 + 0.5) * gridCell, bLo + (g.Item2 + 0.5) * gridCell, lo));
      int centre = firstRing + ring.Count;
      // Sits at the middle of the grid's span on the wall plane; the back is a fan from here to
      // the ring copies.
      Vertex(World(aLo + nx * gridCell / 2, bLo + ny * gridCell / 2, lo));
      int triangles = 0;
      for (int ix = 0; ix < nx - 1; ix++)
        for (int iy = 0; iy < ny - 1; iy++)
        {
          // Two triangles for each grid quad.
          Face(Gv(ix, iy), Gv(ix + 1, iy), Gv(ix + 1, iy + 1)); Face(Gv(ix, iy), Gv(ix + 1, iy + 1), Gv(ix, iy + 1));
        }
      for (int i = 0; i < ring.Count; i++)
      {
        int j = (i + 1) % ring.Count;
        int a = Gv(ring[i].Item1, ring[i].Item2), b = Gv(ring[j].Item1, ring[j].Item2);
        int ar = firstRing + i, br = firstRing + j;
        // Each ring edge gets two side-wall triangles, from the front edge down to its copy, and
        // one back triangle to the centre. In total that is 2(nx−1)(ny−1) + 3 × ring triangles, 4
        // + 18 = 22 for a 3 by 2 grid.
        Face(a, ar, br); Face(a, br, b); Face(centre, br, ar);
      }
      c.Obj = obj.ToString();
      c.ProfilePoints = triangles;
      c.Valid = true;
      return c;

      // Inverse of the projection: the centroid plus the plane coordinates along ex, ey and ez.
      double[] World(double pa, double pb, double pd)
      {
        return new[]
        {
          x0 + ex[0] * pa + ey[0] * pb + ez[0] * pd,
          y0 + ex[1] * pa + ey[1] * pb + ez[1] * pd,
          z0 + ex[2] * pa + ey[2] * pb + ez[2] * pd
        };
      }
      void Vertex(double[] w)
      {
        obj.Append("v ").Append(F(w[0])).Append(' ').Append(F(w[1])).Append(' ').Append(F(w[2])).Append('\n');
      }
      // 1-based grid vertex index, matching the order of the vertex loop: cell (gx, gy) is vertex
      // 1 + gx·ny + gy.
      int Gv(int gx, int gy) { return 1 + gx * ny + gy; }
      void Face(int v1, int v2, int v3)
      {
        obj.Append("f ").Append(v1).Append(' ').Append(v2).Append(' ').Append(v3).Append('\n');
        triangles++;
      }
    }

    static void EigenSymmetric(double[,] m, out double[] eval, out double[,] evec)
    {
      // Works on a copy, so the caller's matrix stays unchanged.
      var a = (double[,])m.Clone();
      evec = new double[3, 3];
      for (int i = 0; i < 3; i++) evec[i, i] = 1.0;
      // Cyclic Jacobi: each sweep zeroes the three off-diagonal pairs in turn. It stops after 50
      // sweeps, or once the off-diagonal sum falls below 1e-12 of the diagonal sum.
      for (int sweep = 0; sweep < 50; sweep++)
      {
        double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
        if (off < 1e-12 * (Math.Abs(a[0, 0]) + Math.Abs(a[1, 1]) + Math.Abs(a[2, 2]) + 1e-30)) break;
        for (int p = 0; p < 2; p++) for (int q = p + 1; q < 3; q++)
          {
            if (Math.Abs(a[p, q]) < 1e-300) continue;
            double phi = (a[q, q] - a[p, p]) / (2 * a[p, q]);
            // t is the tangent of the smaller rotation that zeroes a[p, q]; its sign follows phi,
            // with phi 0 taken as positive.
            double t = Math.Sign(phi == 0 ? 1.0 : phi) / (Math.Abs(phi) + Math.Sqrt(phi * phi + 1));
            double cch = 1.0 / Math.Sqrt(t * t + 1), ss = t * cch;
            for (int k = 0; k < 3; k++) { double kp = a[k, p], kq = a[k, q]; a[k, p] = cch * kp - ss * kq; a[k, q] = ss * kp + cch * kq; }
            for (int k = 0; k < 3; k++) { double pk = a[p, k], qk = a[q, k]; a[p, k] = cch * pk - ss * qk; a[q, k] = ss * pk + cch * qk; }
            // Applying the same rotations to evec accumulates the eigenvectors as its columns.
            for (int k = 0; k < 3; k++) { double vp = evec[k, p], vq = evec[k, q]; evec[k, p] = cch * vp - ss * vq; evec[k, q] = ss * vp + cch * vq; }
          }
      }
      eval = new[] { a[0, 0], a[1, 1], a[2, 2] };
    }

    /// <summary>
    /// Returns column c scaled to unit length.
    /// </summary>
    static double[] Col(double[,] m, int c) { var v = new[] { m[0, c], m[1, c], m[2, c] }; double n = Math.Sqrt(Dot(v, v)); return v.Select(t => t / n).ToArray(); }
    static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
    static double[] Cross(double[] a, double[] b) { return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] }; }

    // Ramer-Douglas-Peucker, iterative so a 10,000-point profile does not eat the stack. Keeps
    // both endpoints.
    static List<(double, double)> Simplify(List<(double, double)> pts, double tol, bool demandEnough = true)
    {
      // Three points or fewer come back unchanged; the result can be the input list itself.
      if (pts.Count <= 3) return pts;
      var keep = new bool[pts.Count];
      keep[0] = keep[pts.Count - 1] = true;
      // Each stack entry is a span whose endpoints are kept. The farthest point inside it is kept,
      // and both halves are pushed, when it lies more than tol away.
      var stack = new Stack<(int, int)>();
      stack.Push((0, pts.Count - 1));
      while (stack.Count > 0)
      {
        var (a, b) = stack.Pop();
        double worst = -1; int at = -1;
        for (int i = a + 1; i < b; i++)
        {
          double d = Dist(pts[i], pts[a], pts[b]);
          if (d > worst) { worst = d; at = i; }
        }
        if (at >= 0 && worst > tol)
        {
          keep[at] = true;
          stack.Push((a, at)); stack.Push((at, b));
        }
      }
      var kept = pts.Where((p, i) => keep[i]).ToList();
      // With demandEnough set, the input comes back unchanged if fewer than three points would
      // remain; every call in this class passes false.
      if (demandEnough && kept.Count < 3) return pts;
      return kept;
    }

    static double Dist((double, double) q, (double, double) a, (double, double) b)
    {
      double dx = b.Item1 - a.Item1, dy = b.Item2 - a.Item2, len2 = dx * dx + dy * dy;
      // The projection parameter is clamped to [0, 1], so the distance is to the segment rather
      // than the infinite line; a zero-length segment measures to a.
      double t = len2 < 1e-12 ? 0.0 : Math.Max(0.0, Math.Min(1.0, ((q.Item1 - a.Item1) * dx + (q.Item2 - a.Item2) * dy) / len2));
      double px = a.Item1 + t * dx - q.Item1, py = a.Item2 + t * dy - q.Item2;
      return Math.Sqrt(px * px + py * py);
    }

    static double Q(List<double> v)
    {
      if (v.Count == 0) return double.NaN;
      // Median of a sorted copy; an empty list gives NaN.
      var s = v.OrderBy(x => x).ToList();
      int n = s.Count;
      return n % 2 == 1 ? s[n / 2] : 0.5 * (s[n / 2 - 1] + s[n / 2]);
    }
    static double Q(List<double> v, double q)
    {
      if (v.Count == 0) return double.NaN;
      // Nearest-rank quantile. It does not sort, so the list must already be ascending. For
      // example, 0.98 on 51 values picks index round(49) = 49.
      int i = (int)Math.Round(q * (v.Count - 1));
      return v[Math.Max(0, Math.Min(v.Count - 1, i))];
    }
    /// <summary>
    /// Rounds to 0.1 mm and uses the invariant culture, so the decimal point is always '.'; "0.#"
    /// drops a trailing zero, so 12.0 becomes "12".
    /// </summary>
    static string F(double v) { return Math.Round(v, 1).ToString("0.#", CultureInfo.InvariantCulture); }
  }
}
