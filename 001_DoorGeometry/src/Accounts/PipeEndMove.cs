using DoorGeometry;

namespace Accounts
{
    /// <summary>
    /// The ends of a pipe to move, with their labels and offsets.
    /// </summary>
    public sealed class PipeEndMove
    {
        /// <summary>
        /// Plain public fields with no checks, so any of them may be null or zero.
        /// </summary>
        public NamedTypeId Start;
        public NamedTypeId Finish;
        public NamedTypeId Reference;
        public string StartLabel;
        public string EndLabel;
        public double StartOffset;
        public double EndOffset;
        public string Description;
        public string Label;
    }
}
