using System;
using System.Globalization;
using TormeTia.Revit.Services;
using Framing;
namespace DoorGeometry
{
    public sealed class DoorFrameModel
    {
        // The door's sizes and the thickness of the wall it sits in.
        public DoorSizes Sizes;
        public double DefaultWallThickness = 150d;

        // The leaf thickness: 40 unless the sizes give more than 5.
        public double GetLeafThickness()
        {
            // A leaf thickness of 5 or less counts as not given.
            return this.Sizes.LeafThickness > 5 ? Sizes.LeafThickness : 40d;
        }

        public double GetMinimumMargin()
        {
            return 10e0;
        }

        // The frame's own thickness: the catalogue's depth when it is below the wall's thickness,
        // otherwise the wall's thickness.
        public double GetFrameDepth()
        {
            // A depth of zero, or one at or above the wall's thickness, falls back to the full
            // wall thickness.
            return this.Sizes.FrameDepth > 0d && Sizes.FrameDepth < DefaultWallThickness ? Sizes.FrameDepth : DefaultWallThickness;
        }

        // The frame's offset from the wall's centreline: on the back face, centred, or on the front face.
        public double GetFrameOffset()
        {
            // With a 150 wall and a 40 depth: Back gives -75, Center gives -20, any other value
            // gives 35, so the frame ends on the front face.
            return this.Sizes.FrameAlign == "Back" ? -DefaultWallThickness / 2d : this.Sizes.FrameAlign == "Center" ? -this.GetFrameDepth() / 2d : DefaultWallThickness / 2d - this.GetFrameDepth();
        }


        // The clearance at each side, from the rough width, at least 10.
        public double GetSideClearance()
        {
            // Width 900 and rough width 960 give 30; a rough width of 900 or less gives 10.
            return Math.Max(10e0, (Sizes.RoughWidth - Sizes.Width) / 2d);
        }

        // The clearance at the head, from the rough height, at least 10.
        public double GetTopClearance()
        {
            // The head takes the whole difference, not half: height 2100 and rough height 2150
            // give 50.
            return Math.Max(10e0, Sizes.RoughHeight - Sizes.Height);
        }

        // The sizes as data, without name and flips, with the wall's thickness appended.
        public string ToDataString()
        {
            // Works on a copy through a data round trip, so the caller's sizes keep their name and
            // flips.
            DoorSizes copy = DoorSizes.FromData(Sizes.ToData());
            copy.Name = "";

            (copy.FlipFacing, copy.FlipHand) = (false, false);
            // The thickness is rounded and written with the invariant culture, so the string is
            // the same on every locale.
            return copy.ToData() + ";WallThickness=" + Math.Round(DefaultWallThickness).ToString(CultureInfo.InvariantCulture);
        }

        // The size's own name when it is a valid file name, else one built from its codes and sizes.
        public string GetFamilyName()
        {
            string name;
            // Width 900.4 and height 2100 give "FP_Door_{Code}_{InfillCode}_900x2100".
            return FamilyLoader.IsValidFileName(name = (this.Sizes.Name ?? "").Trim()) ? name : String.Format(CultureInfo.InvariantCulture, "FP_Door_{2}_{3}_{0:0}x{1:0}", Sizes.Width, Sizes.Height, Sizes.Code, Sizes.InfillCode);
        }
    }
}
