/*
 * Defines two fixed limits and a private holder that wraps a caller's list of Revit point cloud
 * instances with an index that only the holder can change.
 */
using Autodesk.Revit.DB;

namespace WindowGeometry
{
    public static class PointCloudDefaults
    {
        private const double UpperLimit = 8.0;

        private const double LowerLimit = 0.8;

        private sealed class InstanceHolder
        {
            private const double Margin = 2.0;

            private readonly System.Collections.Generic.List<Autodesk.Revit.DB.PointCloudInstance> instances;
            private double extent;
            private int index;

            public InstanceHolder(System.Collections.Generic.List<Autodesk.Revit.DB.PointCloudInstance> instances)
            {
                // Keeps the caller's list reference, so later changes to that list show up here.
                this.instances = instances;
            }

            public int Index
            {
                get { return index; }
                private set { index = value; }
            }
        }
    }
}
