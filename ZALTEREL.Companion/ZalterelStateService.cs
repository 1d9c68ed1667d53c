/*
 * Reads and writes the state as indented JSON in state.json under the ZALTEREL local application
 * data folder. Loading never throws: a missing, unreadable or malformed file, or a JSON null,
 * yields a fresh default state. Saving catches nothing, so I/O failures reach the caller.
 */
using System.Text.Json.Serialization;

namespace ZALTEREL.Companion;

internal sealed class ZalterelStateService
{
    private readonly string _stateDirectory;
    private readonly string _statePath;

    public ZalterelStateService()
    {
        _stateDirectory =
            Path.Combine(
                Environment.GetFolderPath(
                    Environment
                        .SpecialFolder
                        .LocalApplicationData),
                "ZALTEREL");

        _statePath =
            Path.Combine(
                _stateDirectory,
                "state.json");
    }

    public ZalterelState Load()
    {
        try
        {
            if (
                !System.IO.File.Exists(
                    _statePath))
            {
                return new ZalterelState();
            }

            string json =
                System.IO.File.ReadAllText(
                    _statePath);

            ZalterelState? state =
                System.Text.Json
                    .JsonSerializer
                    .Deserialize<ZalterelState>(
                        json,
                        JsonOptions);

            return state ?? new ZalterelState();
        }
        catch
        {
            return new ZalterelState();
        }
    }

    public void Save(ZalterelState state)
    {
        // The folder may not exist yet on first run, since Load never creates it.
        System.IO.Directory.CreateDirectory(
            _stateDirectory);

        string json =
            System.Text.Json
                .JsonSerializer
                .Serialize(
                    state,
                    JsonOptions);

        // Writing to a side file and then moving it over state.json means a crash mid-write leaves
        // the earlier state.json whole rather than truncated.
        string tempPath =
            _statePath + ".tmp";

        System.IO.File.WriteAllText(
            tempPath,
            json);

        System.IO.File.Move(
            tempPath,
            _statePath,
            overwrite: true);
    }

    /// <summary>
    /// No naming policy is set, so keys keep the C# property names, e.g. "CompanionVersion". Null
    /// properties are skipped on write and come back as null on read.
    /// </summary>
    private static readonly
        System.Text.Json.JsonSerializerOptions
        JsonOptions =
            new()
            {
                WriteIndented = true,
                DefaultIgnoreCondition =
                    JsonIgnoreCondition
                        .WhenWritingNull
            };
}
