/*
 * Decides whether a candidate version string is newer than the current one. Each string is split
 * at its first hyphen into a System.Version and an optional prerelease label. Versions are
 * compared numerically first; only on a tie do the labels decide, with a release ranking above a
 * prerelease. If either string fails to parse, the answer is false.
 */
namespace ZALTEREL.Companion;

internal static class ZalterelVersionComparer
{
    public static bool IsNewer(
        string candidateVersion,
        string currentVersion)
    {
        if (
            !TryParse(
                candidateVersion,
                out var candidate)
            || !TryParse(
                currentVersion,
                out var current))
        {
            return false;
        }

        int versionComparison =
            candidate.Version.CompareTo(
                current.Version);

        if (versionComparison != 0)
        {
            return versionComparison > 0;
        }

        // Example: "2.1.0" against "2.1.0-beta" ties on Version and the candidate has no label, so
        // ComparePrerelease returns 1 and the result is true.
        return ComparePrerelease(
            candidate.Prerelease,
            current.Prerelease) > 0;
    }

    private static bool TryParse(
        string value,
        out ParsedVersion parsed)
    {
        parsed = default;

        if (
            string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Splitting into at most two parts keeps later hyphens in the label, e.g. "2.1.0-rc-1"
        // gives the label "rc-1". "2.1.0-" leaves one part and no label.
        string[] parts =
            value
                .Trim()
                .Split(
                    '-',
                    2,
                    StringSplitOptions
                        .RemoveEmptyEntries);

        if (
            !Version.TryParse(
                parts[0],
                out var version))
        {
            return false;
        }

        string? prerelease =
            parts.Length > 1
                ? parts[1]
                : null;

        parsed =
            new ParsedVersion(
                version,
                prerelease);

        return true;
    }

    private static int ComparePrerelease(
        string? candidate,
        string? current)
    {
        if (
            candidate == null
            && current == null)
        {
            return 0;
        }

        // A release version is newer than
        // the same prerelease version.
        if (candidate == null)
        {
            return 1;
        }

        if (current == null)
        {
            return -1;
        }

        // Labels compare as plain text, so "beta.2" ranks above "beta.10" because '2' sorts after
        // '1'.
        return StringComparer
            .OrdinalIgnoreCase
            .Compare(
                candidate,
                current);
    }

    private readonly record struct ParsedVersion(
        Version Version,
        string? Prerelease);
}
