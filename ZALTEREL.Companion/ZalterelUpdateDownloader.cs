/*
 * Streams an update package from a URL to a file, then hashes the written file with SHA-256 and
 * compares the result with the expected hex digest. On any failure the error is logged, the
 * partial or rejected file is deleted and false is returned instead of an exception. Failures
 * include cancellation, a non-success status and a hash mismatch.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace ZALTEREL.Companion;

internal sealed class ZalterelUpdateDownloader
{
    /// <summary>
    /// One static client is shared by all instances and reused across calls.
    /// </summary>
    private static readonly HttpClient HttpClient = new HttpClient();

    private readonly ZalterelLogger _logger;

    public ZalterelUpdateDownloader(
        ZalterelLogger logger)
    {
        _logger = logger;
    }

    public async Task<bool> DownloadAsync(
        string downloadUrl,
        string destinationPath,
        string expectedSha256,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Info(
                "Downloading update: " +
                downloadUrl);

            using HttpResponseMessage response =
                await HttpClient.GetAsync(
                    downloadUrl,
                    HttpCompletionOption
                        .ResponseHeadersRead,
                    cancellationToken);

            // With ResponseHeadersRead, GetAsync returns once headers arrive, so the body is
            // copied to disk as a stream rather than buffered in memory first. A non-success
            // status throws here into the catch below.
            response.EnsureSuccessStatusCode();

            using Stream source =
                await response.Content.ReadAsStreamAsync(
                    cancellationToken);

            Directory.CreateDirectory(
                Path.GetDirectoryName(
                    destinationPath)!);

            using FileStream destination =
                File.Create(
                    destinationPath);

            await source.CopyToAsync(
                destination,
                cancellationToken);

            // The write stream must be closed before hashing. File.Create opens the file without
            // sharing, so OpenRead would fail while it is open, and buffered bytes would not yet
            // be on disk.
            await destination.DisposeAsync();

            string actualSha256 =
                await CalculateSha256Async(
                    destinationPath,
                    cancellationToken);

            // Convert.ToHexString yields uppercase hex, so the case-insensitive compare also
            // accepts a lowercase digest from the manifest.
            if (
                !string.Equals(
                    actualSha256,
                    expectedSha256,
                    StringComparison
                        .OrdinalIgnoreCase))
            {
                _logger.Error(
                    $"Update SHA-256 mismatch. " +
                    $"Expected {expectedSha256}, " +
                    $"got {actualSha256}.");

                File.Delete(destinationPath);

                return false;
            }

            _logger.Info(
                "Update download and SHA-256 " +
                "verification succeeded.");

            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(
                "Update download failed: " +
                ex.Message);

            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }

            return false;
        }
    }

    private static async Task<string>
        CalculateSha256Async(
            string filePath,
            CancellationToken cancellationToken)
    {
        using FileStream stream =
            File.OpenRead(filePath);

        byte[] hash =
            await SHA256.HashDataAsync(
                stream,
                cancellationToken);

        return Convert.ToHexString(hash);
    }
}
