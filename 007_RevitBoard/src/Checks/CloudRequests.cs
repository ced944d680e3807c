using System.Collections.Generic;

namespace RevitBoard.Checks
{
    /// <summary>
    /// What the Deviation window asks the host for: the bands, the heat range, the colours and
    /// where the map file goes. Colours are 0xRRGGBB.
    /// </summary>
    public sealed class DeviationRequest
    {
        public string Folder;
        public double GoodMm, WarnMm, SearchMm, SpacingMm;
        public int MaxPoints;
        public bool HideOriginals;
        public string Author;
        public string UserTag;
        public DeviationMode Mode;
        public double HeatRangeMm, MissingMm, FarSpacingMm;
        public int MissingColour, GoodColour, WarnColour, BadColour;
        /// <summary>Id of the map this one replaces, or null.</summary>
        public string Replace;

        /// <summary>A heat map colours by the signed deviation; the other modes by bands.</summary>
        public bool Heat => Mode == DeviationMode.Heat;
        /// <summary>The grey the heat map gives the points past the search range.</summary>
        public int FarColour => 0xB4B4B4;
    }

    /// <summary>
    /// A deviation map made by the host, kept per model (CloudFiles) so it can be recoloured or
    /// removed later. Fields, as the host fills several through out parameters.
    /// </summary>
    public sealed class DeviationResult
    {
        public string Error;
        public DeviationMode Mode;
        public double MissingMm;
        public string ComparedWith;
        public int PointsRead, PointsKept, FarShown, Missing;
        public int Good, Warn, Bad, Inside;
        public double MinMm, MaxMm, MeanMm, MeanAbsMm;
        public int Elements;
        public List<DeviationRegion> Regions = new List<DeviationRegion>();
        public List<ElementDeviation> PerElement = new List<ElementDeviation>();
        public List<ElementDeviation> AllElements = new List<ElementDeviation>();
        public string FilePath;
        public string MapId;
        public string MapName;
        public List<string> HiddenClouds = new List<string>();
        public long Milliseconds;
    }

    /// <summary>How the points near one element came out.</summary>
    public sealed class ElementDeviation
    {
        public string Id, UniqueId, Category, Type;
        public int Points, Good, Warn, Bad, Inside;
        public double MinMm, MaxMm, MeanMm;
        public double GoodPercent => Points == 0 ? 0 : 100.0 * Good / Points;
    }

    /// <summary>What the Cloud Filter window asks the host for.</summary>
    public sealed class FilterRequest
    {
        public string Folder;
        public List<ObjectKind> Kinds = new List<ObjectKind>();
        public double ReadSpacingMm, DeviceSpacingMm;
        public int MaxPoints;
        public bool HideOriginals, KeepPoints;
        public bool Noise;
        public int NoiseLevel;
        public bool ColourByKind;
        /// <summary>One 0xRRGGBB colour per ObjectKind, by its byte value.</summary>
        public List<int> KindColours = new List<int>();
        public string Author;
        public string UserTag;
        /// <summary>Id of the filtered cloud this one replaces, or null.</summary>
        public string Replace;
    }

    /// <summary>A filtered cloud made by the host, kept per model like DeviationResult.</summary>
    public sealed class FilterResult
    {
        public string Error;
        public string Region;
        public int Read, Kept, AfterModel;
        public string Steps;
        public string FilePath;
        public string CloudId;
        public string CloudName;
        public List<string> HiddenClouds = new List<string>();
        /// <summary>Ids of earlier filtered clouds still in the model.</summary>
        public List<string> Older = new List<string>();
        public long Milliseconds;
    }
}
