/*
 * Saved state of the category and family-name boxes, each with an enabled flag.
 */
namespace Accounts;

public sealed class FamilyOptions
{
    public bool CategoryEnabled { get; set; }

    public string CategoryId { get; set; } = "";

    public bool FamilyEnabled { get; set; }

    public string FamilyName { get; set; } = "";
}
