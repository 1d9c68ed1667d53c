/*
 * Fetches the update manifest JSON and returns its windows_companion entry. It returns null when
 * the request fails, the status is not success, the JSON is malformed, the call is cancelled or
 * that entry is absent. Every failure is logged and none throws.
 */
using System.Text.Json.Serialization;

namespace ZALTEREL.Companion;

internal sealed class ZalterelUpdateService
{
    private static readonly HttpClient HttpClient = new HttpClient();
    private readonly ZalterelLogger _logger;

    public ZalterelUpdateService(ZalterelLogger logger)
    {
        _logger = logger;
    }

    public async Task<ZalterelUpdateManifest?> GetManifestAsync(string manifestUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Info("Checking for updates: " + manifestUrl);
            using HttpResponseMessage response =
                await HttpClient.GetAsync(
                    manifestUrl,
                    cancellationToken);

            response.EnsureSuccessStatusCode();

            using Stream stream =
                await response.Content.ReadAsStreamAsync(
                    cancellationToken);

            // Case-insensitive matching applies to the nested entry too, so keys such as "version"
            // or "sha256" bind to Version and Sha256.
            ZalterelManifestResponse? manifestResponse =
                await System.Text.Json.JsonSerializer.DeserializeAsync<ZalterelManifestResponse>(
                    stream,
                    new System.Text.Json.JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    },
                    cancellationToken);

            // This also covers a body that is the JSON literal null, which deserializes to a null
            // wrapper.
            if (manifestResponse?.WindowsCompanion == null)
            {
                _logger.Warning(
                    "Windows Companion update manifest was missing or invalid.");

                return null;
            }

            _logger.Info(
                "Windows Companion manifest loaded: " +
                manifestResponse.WindowsCompanion.Version);

            return manifestResponse.WindowsCompanion;
        }
        catch (Exception ex)
        {
            _logger.Error(
                "Update check failed: " +
                ex.Message);

            return null;
        }
    }

    /// <summary>
    /// Wrapper for the top-level JSON object, e.g. {"windows_companion": {"version": "2.1.0",
    /// ...}}. Other top-level keys are ignored.
    /// </summary>
    private sealed class ZalterelManifestResponse
    {
        [JsonPropertyName("windows_companion")]
        public ZalterelUpdateManifest? WindowsCompanion
        {
            get; set;
        }
    }
}
