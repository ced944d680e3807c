/*
 * Field-only data holders: a point cloud's description, a request to recolour a list of clouds,
 * and one deviation region with its point count, millimetre deviations, bounds and element ids.
 */
using System.Collections.Generic;

namespace RevitBoard.Checks
{
    public sealed class CloudInfo
    {
        public string Id;
        public string Name;
        public bool SupportsOverrides;
        public bool IsDeviationMap;
        public CloudColourMode Mode;
    }

    public sealed class CloudColourRequest
    {
        public CloudColourMode Mode;
        public string Colour1;
        public string Colour2;
        /// <summary>
        /// Starts as an empty list, so ids can be added without a null check.
        /// </summary>
        public List<string> CloudIds = new List<string>();
    }

    public sealed class DeviationRegion
    {
        public RegionKind Kind;
        public int Points;
        public double MaxMm;
        public double MeanMm;
        public double MinX;
        public double MinY;
        public double MinZ;
        public double MaxX;
        public double MaxY;
        public double MaxZ;
        public string ElementsText;
        /// <summary>
        /// Also starts empty rather than null.
        /// </summary>
        public List<string> ElementIds = new List<string>();
    }
}
