using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using RevitBoard.Checks;
using RevitBoard.Ui;
using RevitBoard.Viewpoints;

namespace RevitBoard.Storage
{
    /// <summary>User preferences for the LorreNia panel,
    /// stored in the board settings folder.</summary>
    public sealed class LorreNiaSettings
    {
        public static string PathOf
        { get { return Path.Combine(BoardSettings.Folder, "lorrenia.xml"); } }

        /// <summary>Fired whenever the settings are saved, so panels already
        /// open can pick the change up straight away.</summary>
        public static event Action Changed;

        static readonly XmlSerializer Ser =
            new XmlSerializer(typeof(LorreNiaSettings));

        /// <summary>Longest side of a captured view, in pixels.</summary>
        public int PictureMaxWidth { get; set; } = 1920;

        /// <summary>Settle delay before each capture, in milliseconds.</summary>
        public int CaptureDelayMs { get; set; } = 350;

        /// <summary>The results&#8217; starting view.</summary>
        public string StartTab { get; set; } = "List";

        // --- Gap check -------------------------------------------------

        /// <summary>What the gap check looks for, and how it files and
        /// reports what it finds.</summary>
        public GapCheckOptions Gap { get; set; } = new GapCheckOptions();

        public bool GapShowDetails { get; set; }
        public bool GapShowHistory { get; set; }

        public bool GapShowNote { get; set; }

        /// <summary>Settle delay before taking a defect&#8217;s picture, in
        /// milliseconds.</summary>
        public int GapPictureDelayMs { get; set; } = 900;

        // --- Clash check -----------------------------------------------

        /// <summary>The marker colour, as &#8220;#RRGGBB&#8221;.</summary>
        public string MarkerColor { get; set; } = "#E62828";

        /// <summary>How strong the marker looks, 5&#8211;100 percent.</summary>
        public int MarkerOpacityPercent { get; set; } = 30;

        /// <summary>How close two categories must come to count as
        /// touching, in millimetres.</summary>
        public double ClashToleranceMm { get; set; } = 1;

        /// <summary>Clearance between two categories, in millimetres.</summary>
        public double ClashClearanceMm { get; set; } = 50;

        /// <summary>Whether new findings save a snapshot picture.</summary>
        public bool ClashPictures { get; set; } = true;

        /// <summary>Rows written per category pair.</summary>
        public int ClashMaxPerPair { get; set; } = 500;
        // --- Deviation diagram -------------------------------------------------

        /// <summary>Points closer than this are &#8220;on the route&#8221;.</summary>
        public double DevGoodMm { get; set; } = 10;

        /// <summary>Up to this and the point counts as &#8220;close&#8221;; beyond it, poor.</summary>
        public double DevWarnMm { get; set; } = 20;

        /// <summary>How far a point may stray before it counts as off the
        /// route.</summary>
        public double DevSearchMm { get; set; } = 100;

        /// <summary>Millimetres between dots on the acquired curve.</summary>
        public double DevSpacingMm { get; set; } = 5;

        /// <summary>Cap on dots in the diagram.</summary>
        public int DevMaxPoints { get; set; } = 3000000;

        /// <summary>Hide the original model so only the diagram shows.</summary>
        public bool DevHideOriginals { get; set; } = true;

        /// <summary>What the diagram plots; <see cref="DevHeat"/> reads off it.</summary>
        public DeviationMode DevMode { get; set; }
        public bool DevHeat
        { get { return DevMode == DeviationMode.Heat; } }

        public double DevMissingMm { get; set; } = 100;

        public string DevMissingColour { get; set; } = "#E5302F";

        public RegionKind DevSnapKind { get; set; }

        public int DevSnapMax { get; set; } = 10;

        /// <summary>Heat mode: colour range, in millimetres.</summary>
        public double DevHeatRangeMm { get; set; } = 30;

        /// <summary>Heat mode: the coarsest spacing a far part of a selection may get.</summary>
        public double DevHeatFarSpacingMm { get; set; } = 20;

        public string DevGoodColour { get; set; } = "#22B04A";
        public string DevWarnColour { get; set; } = "#F2C511";
        public string DevBadColour { get; set; } = "#E5302F";

        /// <summary>
        /// Packs a colour string into 0xRRGGBB, dropping alpha. For example "#22B04A" gives
        /// 0x22B04A. Any value the converter rejects, including null, returns the fallback.
        /// </summary>
        public static int Rgb(string hex, int fallback)
        {
            try
            {
                var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                return (c.R << 16) | (c.G << 8) | c.B;
            }
            catch { return fallback; }
        }

        /// <summary>The current settings as a diagram request over
        /// <paramref name="folder"/>&#8217;s survey points.</summary>
        public DeviationRequest DeviationRequest(string folder)
        {
            return new DeviationRequest
            {
                Folder = folder,
                GoodMm = DevGoodMm, WarnMm = DevWarnMm, SearchMm = DevSearchMm,
                SpacingMm = DevSpacingMm, MaxPoints = DevMaxPoints,
                HideOriginals = DevHideOriginals,
                Author = BoardSettings.Load().EffectiveDisplayName,
                UserTag = BoardLibrary.SafeName(ViewpointStore.MyId),
                Mode = DevMode, HeatRangeMm = DevHeatRangeMm, MissingMm = DevMissingMm,
                MissingColour = Rgb(DevMissingColour, 0xE5302F),
                FarSpacingMm = DevHeatFarSpacingMm,
                GoodColour = Rgb(DevGoodColour, 0x22B04A),
                WarnColour = Rgb(DevWarnColour, 0xF2C511),
                BadColour = Rgb(DevBadColour, 0xE5302F),
            };
        }

        // --- Object finder / inspector --------------------------------------

        /// <summary>Comma-separated kinds the finder may match.</summary>
        public string FindKinds { get; set; } = "Column,Wall,Ceiling,Floor,Pipe,Duct,CableTray,Stair,Railing";

        /// <summary>Millimetres between points sampled along a run.</summary>
        public double FindReadSpacingMm { get; set; } = 10;

        /// <summary>Safety cap on the number of points.</summary>
        public int FindMaxPoints { get; set; } = 8000000;

        /// <summary>Gap between the points laid over a finding.</summary>
        public double FindDeviceSpacingMm { get; set; } = 4;
        /// <summary>360 panorama settings.</summary>
        public int Pano360Transparency { get; set; } = 50;
        public double Pano360HeightMm { get; set; } = 1500;
        public string Pano360Style { get; set; } = "ShadingWithEdges";
        public bool Pano360ShowModel { get; set; } = true;
        public bool Pano360ShowClouds { get; set; } = true;

        public bool FindKeepPoints { get; set; } = false;

        public bool FindNoise { get; set; } = true;
        public int FindNoiseLevel { get; set; } = 3;

        /// <summary>Paint each class of finding its own colour.</summary>
        public bool FindColourByKind { get; set; } = false;
        public string FindKindColours { get; set; } = "";

        /// <summary>Colour for one finding class: the user&#8217;s pick, else the
        /// default.</summary>
        public string KindColour(ObjectKind k)
        {
            // Each entry is "Kind=colour". Entries without exactly one '=' are skipped, and the
            // first entry matching the kind's name wins.
            foreach (string part in (FindKindColours ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split('=');
                if (kv.Length == 2 && kv[0].Trim() == k.ToString()) return kv[1].Trim();
            }
            // Indexing by the enum's byte value assumes DefaultColours holds one entry per kind in
            // enum order.
            return ObjectFinder.DefaultColours[(byte)k];
        }

        public void SetKindColour(ObjectKind k, string hex)
        {
            // Every known kind gets written out, its current pick or its default, so after one
            // change the string lists every kind explicitly.
            var cur = ObjectFinder.Kinds.ToDictionary(x => x, KindColour);
            cur[k] = hex;
            FindKindColours = string.Join(",",
                cur.Select(kvp => kvp.Key + "=" + kvp.Value));
        }

        /// <summary>Read the saved settings (built-in defaults when none
        /// have been saved yet). The result is cached keyed on the file's
        /// last-write time; a changed file re-reads, and Save clears the
        /// cache.</summary>
        static LorreNiaSettings _cache;
        static DateTime _cacheTime = DateTime.MinValue;

        public static LorreNiaSettings Load()
        {
            try
            {
                // A missing file gives the default time, so the defaults built below are cached
                // and reused until a file appears or Save clears the cache.
                DateTime t = File.Exists(PathOf)
                    ? File.GetLastWriteTimeUtc(PathOf) : default(DateTime);
                // Holding the cache only while the write time is unchanged means an edit made on
                // disk by another process is picked up on the next Load.
                if (_cache != null && t == _cacheTime) return _cache;
                LorreNiaSettings s = null;
                if (t != default(DateTime))
                    using (FileStream f = File.OpenRead(PathOf))
                        s = Ser.Deserialize(f) as LorreNiaSettings;
                // A missing file, or one that deserializes to something else, starts from defaults
                // and takes the gap options saved in the older separate file when that has any.
                if (s == null)
                {
                    s = new LorreNiaSettings();
                    var old = GapPrefs.Load().Options;      // earlier separate file
                    if (old != null) s.Gap = old;
                }
                // Later code reads Gap without a null check, and an XML file without that element
                // can leave it null.
                if (s.Gap == null) s.Gap = new GapCheckOptions();
                _cache = s; _cacheTime = t;
                return s;
            }
            catch { return new LorreNiaSettings(); }
        }

        /// <summary>
        /// Write the settings to disk. A filesystem failure here must
        /// never take the running command down with it, so errors are
        /// logged (the settings simply won't persist).
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(BoardSettings.Folder);
                using (var f = File.Create(PathOf))
                    Ser.Serialize(f, this);
                // The cache is dropped only when the write succeeded; a failed write keeps the
                // earlier cached settings.
                _cache = null;          // the next Load re-reads the saved file
            }
            catch (Exception ex)
            {
                Log.Write("settings not saved: " + ex.Message);
            }
            // Changed fires even when the write failed, so open panels still take the in-memory
            // values. Copying the delegate first keeps an unsubscribe racing with this call from
            // leaving a null.
            var ch = Changed;
            if (ch != null) ch();
        }

        /// <summary>
        /// A copy that shares no references with the original.
        /// </summary>
        public LorreNiaSettings Copy()
        {
            // Going through the same serializer copies only what it writes, so computed members
            // such as DevHeat and anything the serializer skips are not carried across.
            using (var ms = new MemoryStream())
            {
                Ser.Serialize(ms, this);
                ms.Position = 0;
                return (LorreNiaSettings)Ser.Deserialize(ms);
            }
        }

        /// <summary>
        /// The marker colour as bytes, and the transparency the opacity
        /// setting works out to.
        /// </summary>
        public void MarkerRgb(out byte r, out byte g, out byte b, out byte transparency)
        {
            // These bytes match the default "#E62828" and stay in place when MarkerColor is null
            // or cannot be parsed.
            r = 230; g = 40; b = 40;
            try
            {
                var c = (System.Windows.Media.Color)
                    System.Windows.Media.ColorConverter.ConvertFromString(MarkerColor);
                r = c.R; g = c.G; b = c.B;
            }
            catch { /* keep the default colour */ }
            // Opacity is clamped to 5–100 before inverting, so an out-of-range saved value cannot
            // fully hide the marker or overflow the byte. For example 30 percent gives round(255 ×
            // 70 / 100) = 179.
            double o = Math.Max(5, Math.Min(100, MarkerOpacityPercent));
            transparency = (byte)Math.Round(255 * (100 - o) / 100.0);
        }
    }
}
