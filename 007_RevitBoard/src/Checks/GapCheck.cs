namespace RevitBoard.Checks;

/// <summary>
/// Options of one check.
/// </summary>
public sealed class GapCheckOptions
{
    /// <summary>Gaps at or under this many millimetres are ignored. Default 1 mm.</summary>
    public double MinGapMm { get; set; } = 1.0;
    /// <summary>Ray length: how far from a ceiling edge a wall is still found. Default 500 mm.</summary>
    public double SearchMm { get; set; } = 500;
    /// <summary>
    /// Spacing of the probes along a ceiling edge.
    /// </summary>
    public double StepMm { get; set; } = 100;
    /// <summary>Gaps shorter than this are not reported. Default 50 mm.</summary>
    public double MinLengthMm { get; set; } = 50;
    /// <summary>True when a finding is below the length threshold and should not be reported.</summary>
    public bool TooShort(GapFinding f) => f.Length * 304.8 < MinLengthMm;
    public bool Overlaps { get; set; } = true;
    public bool Columns { get; set; } = true;
    public bool ActiveViewOnly { get; set; } = false;
    public bool Pictures { get; set; } = true;
}

/// <summary>
/// What one run found, reported under the checked file's own name.
/// </summary>
public sealed class GapCheckResult
{
    public List<GapFinding> Findings = new();
    public List<string> Skipped = new();
    public int Ceilings;
    public int Walls;
    public int Columns;
    public string? ModelName;
    public string? Error;
}
