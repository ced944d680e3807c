namespace Accounts;

/// <summary>A family with what was matched against it (FamilyLoader's renamed-family lookup).</summary>
public sealed class FamilyMatchPair<TFamily, TMatch>(TFamily family, TMatch match)
{
    public TFamily Family() => family;

    public TMatch Match() => match;
}
