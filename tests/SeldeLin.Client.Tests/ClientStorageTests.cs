/*
 * Checks that what ClientStorage writes can be read back. Between each write and each read the
 * test builds a new ClientStorage, so a check only passes if the value reached the JSON file. The
 * last test puts unreadable text in settings.json and expects the wrapped error.
 */
namespace SeldeLin.Client.Tests;

/// <summary>
/// Each test points the application-data folder (XDG_CONFIG_HOME off Windows) at a new empty folder.
/// </summary>
public sealed class ClientStorageTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder and
    /// starts with no files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("seldelin-storage").FullName;

    public ClientStorageTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);

    [Fact]
    public void SignInSurvivesARestartUntilCleared()
    {
        new ClientStorage().SaveCredentials("demo-office", "office-pass", "token-1");
        Assert.Equal(new SavedCredentials("demo-office", "office-pass", "token-1"), new ClientStorage().LoadCredentials());
        // ClearCredentials deletes credentials.json, and a missing file reads as null.
        new ClientStorage().ClearCredentials();
        Assert.Null(new ClientStorage().LoadCredentials());
    }

    [Fact]
    public void AutostartChoiceSurvivesARestart()
    {
        new ClientStorage().SaveSettings(new ClientSettings { Autostart = false, HasAutostart = true });
        // Autostart defaults to true, so false here can only come from the saved file.
        Assert.False(new ClientStorage().LoadSettings().Autostart);
    }

    [Fact]
    public void DeviceIdIsKeptPerServer()
    {
        var storage = new ClientStorage();
        string deviceId = storage.DeviceIdForServer(storage.LoadSettings(), "server-a", null);
        // The first call saved the new ID into settings.json, so a fresh storage and settings
        // object find it for server-a.
        Assert.Equal(deviceId, new ClientStorage().DeviceIdForServer(new ClientStorage().LoadSettings(), "server-a", "server-a"));
        // server-b has no entry yet, so it gets a new GUID.
        Assert.NotEqual(deviceId, storage.DeviceIdForServer(storage.LoadSettings(), "server-b", null));
    }

    [Fact]
    public void PrinterMappingIsSavedReloadedAndRemoved()
    {
        new ClientStorage().SavePrinterMapping("demo-office", "Front Desk", "Front Desk+SeldeLin");
        Assert.Equal("Front Desk+SeldeLin", new ClientStorage().LoadPrinterMappings()[("demo-office", "Front Desk")]);
        new ClientStorage().RemovePrinterMapping("demo-office", "Front Desk");
        // Removal leaves demo-office with an empty inner dictionary, which LoadPrinterMappings
        // flattens to no pairs.
        Assert.Empty(new ClientStorage().LoadPrinterMappings());
    }

    [Fact]
    public void CorruptSettingsFileIsReportedAsInvalidOperation()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "SeldeLin Client"));
        // JsonSerializer rejects this text with a JsonException, which Access rethrows as
        // InvalidOperationException.
        File.WriteAllText(Path.Combine(_folder, "SeldeLin Client", "settings.json"), "{ not json");
        Assert.Throws<InvalidOperationException>(() => new ClientStorage().LoadSettings());
    }
}
