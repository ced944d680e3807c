using Autodesk.Revit.DB;

namespace QuateRix.Revit
{
    /// <summary>
    /// A duct or pipe run to build: its segments, the elbows and tees joining them,
    /// its kind, type and system.
    /// </summary>
    public sealed class RunOrder
    {
        /// <summary>
        /// Each segment of the run, in order.
        /// </summary>
        public readonly System.Collections.Generic.List<RunLine> Runs
            = new System.Collections.Generic.List<RunLine>();
        /// <summary>
        /// Each entry is an int array. The build that uses it decides what its numbers refer to.
        /// </summary>
        public readonly System.Collections.Generic.List<int[]> Elbows
            = new System.Collections.Generic.List<int[]>();
        public readonly System.Collections.Generic.List<int[]> Tees
            = new System.Collections.Generic.List<int[]>();
        public string Kind;
        public string Type;
        public string System;
    }

    /// <summary>One segment of a run.</summary>
    public sealed class RunLine
    {
        /// <summary>
        /// End points of the segment. XYZ follows Revit's units.
        /// </summary>
        public XYZ A;
        public XYZ B;
        /// <summary>
        /// Only used for the segment's orientation. It has no effect on its length.
        /// </summary>
        public XYZ Up;
        public double Diameter;
        public double Width;
        public double Height;
        public double Insulation;
        /// <summary>
        /// Kept as given with the segment.
        /// </summary>
        public bool Exact;
        public string Comment;
    }

    /// <summary>
    /// A pipe run to build: its pipes, the elbows and tees joining them, its pipe
    /// type, system and system class.
    /// </summary>
    public sealed class PipeOrder
    {
        /// <summary>
        /// The pipes of the run, in the order the Elbows and Tees entries use.
        /// </summary>
        public readonly System.Collections.Generic.List<PipeLine> Pipes
            = new System.Collections.Generic.List<PipeLine>();
        public readonly System.Collections.Generic.List<int[]> Elbows
            = new System.Collections.Generic.List<int[]>();
        public readonly System.Collections.Generic.List<int[]> Tees
            = new System.Collections.Generic.List<int[]>();
        public string PipeType;
        public string System;
        public string SystemClass;
    }

    /// <summary>One pipe of a run, between two points.</summary>
    public sealed class PipeLine
    {
        public XYZ A;
        public XYZ B;
        /// <summary>
        /// Outside, Insulation and Nominal are sizes kept per pipe, so each pipe in one run may
        /// differ.
        /// </summary>
        public double Outside;
        public double Insulation;
        public double Nominal;
        public string Comment;
    }

    /// <summary>
    /// Walls to build, and the wall type they take.
    /// </summary>
    public sealed class WallOrder
    {
        public readonly System.Collections.Generic.List<WallLine> Walls
            = new System.Collections.Generic.List<WallLine>();
        public string WallType;
    }

    /// <summary>One wall, between two points, with its bottom, top and thickness.</summary>
    public sealed class WallLine
    {
        public XYZ A;
        public XYZ B;
        /// <summary>
        /// Bottom and Top are separate values rather than a height, so they go with the wall as
        /// given.
        /// </summary>
        public double Bottom;
        public double Top;
        public double Thickness;
        public bool OneSided;
        public string Comment;
        /// <summary>
        /// A long, matching the way element ids are read through Units.ElementIdValue.
        /// </summary>
        public long Existing;
    }

    /// <summary>
    /// Floors to build, and the floor type they take.
    /// </summary>
    public sealed class FloorOrder
    {
        public readonly System.Collections.Generic.List<FloorShape> Floors
            = new System.Collections.Generic.List<FloorShape>();
        public string FloorType;
    }

    /// <summary>One floor: its top, thickness and boundary.</summary>
    public sealed class FloorShape
    {
        public double Top;
        public double Thickness;
        public string Comment;
        /// <summary>
        /// The floor outline as a list of points, in order.
        /// </summary>
        public readonly System.Collections.Generic.List<XYZ> Boundary
            = new System.Collections.Generic.List<XYZ>();
    }

    /// <summary>
    /// What a pipe build created: elbows and tees counted, what was refused, the
    /// type and system used, notes and the ids of the new elements.
    /// </summary>
    public sealed class PipeOutcome
    {
        /// <summary>
        /// Elbows and Tees count the fittings made. Refused counts what was not made.
        /// </summary>
        public int Elbows;
        public int Tees;
        public int Refused;
        public string PipeType;
        public string System;
        public readonly System.Collections.Generic.List<string> Lines
            = new System.Collections.Generic.List<string>();
        /// <summary>
        /// The new elements' ids, for the tool to report.
        /// </summary>
        public readonly System.Collections.Generic.List<ElementId> Ids
            = new System.Collections.Generic.List<ElementId>();
    }

    public sealed class BuildOutcome
    {
        public readonly System.Collections.Generic.List<string> Lines
            = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<ElementId> Ids
            = new System.Collections.Generic.List<ElementId>();
    }

    /// <summary>The result of a trace, for the tool to print.</summary>
    public sealed class TraceResult
    {
        /// <summary>
        /// When Ok is false, Problem says why.
        /// </summary>
        public bool Ok;
        public string Problem;
        public string StartStop;
        public string EndStop;
        public XYZ Start;
        public XYZ End;
        public double Diameter;
        public double Width;
        public double Height;
        public XYZ WidthDir;
        public XYZ HeightDir;
        /// <summary>
        /// Set when Height was not read from the model.
        /// </summary>
        public bool HeightAssumed;
    }
}
