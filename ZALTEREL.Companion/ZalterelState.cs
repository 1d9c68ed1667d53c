/*
 * Persisted state. The nullable timestamps stay null until set and are left out of the saved JSON
 * while null.
 */
namespace ZALTEREL.Companion;

internal sealed class ZalterelState
{
    public string CompanionVersion
    {
        get; set;
    } = string.Empty;

    public DateTimeOffset? LastUpdateCheck
    {
        get; set;
    }

    public DateTimeOffset? LastSuccessfulUpdate
    {
        get; set;
    }
}
