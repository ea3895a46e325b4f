/*
 * Keeps the client's settings, saved sign-in and printer mappings as JSON files in a
 * "SeldeLin Client" folder under the user's application-data folder. Each call reads or writes
 * its file at once, so nothing is cached between calls, and every failure, a file that is not
 * valid JSON included, is thrown as InvalidOperationException with a message the window can show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SeldeLin.Client;

internal sealed class ClientStorage
{
    private const string SettingsFile = "settings.json";
    private const string CredentialsFile = "credentials.json";
    /// <summary>
    /// Holds server ID -> cloud printer name -> Windows printer name.
    /// </summary>
    private const string MappingsFile = "printers.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public ClientSettings LoadSettings() => Read<ClientSettings>(SettingsFile) ?? new();

    public void SaveSettings(ClientSettings settings) => Write(SettingsFile, settings);

    public Dictionary<(string ServerId, string PrinterName), string> LoadPrinterMappings() =>
        ReadMappings()
            .SelectMany(server => server.Value.Select(printer => (Key: (server.Key, printer.Key), WindowsName: printer.Value)))
            .ToDictionary(mapping => mapping.Key, mapping => mapping.WindowsName);

    public void SavePrinterMapping(string serverId, string printerName, string windowsName)
    {
        var mappings = ReadMappings();
        if (!mappings.TryGetValue(serverId, out var printers)) mappings[serverId] = printers = [];
        printers[printerName] = windowsName;
        Write(MappingsFile, mappings);
    }

    public void RemovePrinterMapping(string serverId, string printerName)
    {
        var mappings = ReadMappings();
        if (mappings.TryGetValue(serverId, out var printers) && printers.Remove(printerName)) Write(MappingsFile, mappings);
    }

    public SavedCredentials? LoadCredentials() => Read<SavedCredentials>(CredentialsFile);

    public void SaveCredentials(string serverId, string password, string deviceToken) =>
        Write(CredentialsFile, new SavedCredentials(serverId, password, deviceToken));

    public void ClearCredentials() => Access(CredentialsFile, "remove", path => { File.Delete(path); return 0; });

    /// <summary>
    /// Returns the device ID kept in the settings for serverId, making and saving a new one the first
    /// time. Reconnect passes the saved sign-in's server ID as savedServerId and sign-in passes null;
    /// the ID depends on serverId alone, so both get the same ID for the same server.
    /// </summary>
    public string DeviceIdForServer(ClientSettings settings, string serverId, string? savedServerId)
    {
        if (settings.DeviceIds.TryGetValue(serverId, out var deviceId)) return deviceId;
        deviceId = Guid.NewGuid().ToString("N");
        settings.DeviceIds[serverId] = deviceId;
        SaveSettings(settings);
        return deviceId;
    }

    private static Dictionary<string, Dictionary<string, string>> ReadMappings() =>
        Read<Dictionary<string, Dictionary<string, string>>>(MappingsFile) ?? [];

    /// <summary>
    /// A missing file reads as null.
    /// </summary>
    private static T? Read<T>(string fileName) where T : class =>
        Access(fileName, "read", path => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null);

    private static void Write<T>(string fileName, T value) =>
        Access(fileName, "save", path =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(value, Json));
            return 0;
        });

    private static T Access<T>(string fileName, string verb, Func<string, T> action)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SeldeLin Client", fileName);
        try { return action(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            throw new InvalidOperationException($"Could not {verb} the SeldeLin Client file {path}: {ex.Message}", ex);
        }
    }
}

internal sealed class ClientSettings
{
    /// <summary>
    /// On until the user saves a choice in Settings, which also sets HasAutostart.
    /// </summary>
    public bool Autostart { get; set; } = true;
    public bool HasAutostart { get; set; }
    /// <summary>
    /// Server ID -> the device ID this client registers with that server.
    /// </summary>
    public Dictionary<string, string> DeviceIds { get; set; } = [];
}

internal sealed record SavedCredentials(string ServerId, string Password, string DeviceToken);
