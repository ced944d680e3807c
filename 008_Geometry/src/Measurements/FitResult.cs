/*
 * Carries one outcome of FitFinder: the chosen Size, the flag it passes as isExact (true for a
 * derived size), and the candidate's nominal minus the target.
 */
namespace Measurements
{
    public sealed class FitResult
    {
        private readonly Size candidate;

        private readonly bool isExact;

        private readonly double offset;

        public FitResult(Size candidate, bool isExact, double offset)
        {
            this.candidate = candidate;
            this.isExact = isExact;
            this.offset = offset;
        }

        public Size Candidate() => this.candidate;

        public bool IsExact() => this.isExact;

        public double Offset() => this.offset;
    }
}
