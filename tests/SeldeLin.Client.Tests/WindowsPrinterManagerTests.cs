namespace SeldeLin.Client.Tests;

/// <summary>
/// Runs WindowsPrinterManager's own scripts through the powershell.exe stand-in in stubs/, put first
/// on PATH, with a new empty printer list for each test.
/// </summary>
public sealed class WindowsPrinterManagerTests : IClassFixture<CloudStandIn>
{
    private const string ValidIppUri = "ipps://print.example:443/ipp/0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    private readonly CloudStandIn _cloud;
    private readonly WindowsPrinterManager _printers = new();

    public WindowsPrinterManagerTests(CloudStandIn cloud)
    {
        _cloud = cloud;
        var stubs = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(stubs.FullName, "stubs", "powershell.exe"))) stubs = stubs.Parent!;
        string path = Path.Combine(stubs.FullName, "stubs");
        // The constructor runs for each test, so without this check the stubs folder would be
        // added to PATH again every time.
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(path)) Environment.SetEnvironmentVariable("PATH", path + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("PRINTMANAGEMENT_STUB_DIR", Directory.CreateTempSubdirectory("seldelin-printers").FullName);
    }

    [Fact]
    public async Task PrinterRegisteredWithTheCloudIsInstalledAndRemoved()
    {
        using var api = new SeldeLinApi(_cloud.Url);
        string token = await api.RegisterDeviceAsync("demo-office", "office-pass", "device-1", "test-host");
        // Install returns the Windows name it created, which the next assertion expects to be the
        // shared name plus "+SeldeLin".
        string windowsName = _printers.Install(await api.RegisterIppPrinterAsync(token, "Front Desk"), "Front Desk");
        Assert.Equal("Front Desk+SeldeLin", Assert.Single(_printers.InstalledPrinters()));
        _printers.Remove(windowsName);
        Assert.Empty(_printers.InstalledPrinters());
        await api.RemoveIppPrinterAsync(token, "Front Desk");
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiError>(() => api.RemoveIppPrinterAsync(token, "Front Desk"))).StatusCode);
    }

    [Fact]
    public void InvalidIppUriIsRefusedAndAddsNothing()
    {
        // This differs from ValidIppUri only in port 8443, so only the port is being refused.
        Assert.Throws<PrinterIntegrationUnavailable>(() => _printers.Install("ipps://print.example:8443/ipp/" + new string('a', 64), "Front Desk"));
        Assert.Empty(_printers.InstalledPrinters());
    }

    [Fact]
    public void InvalidPrinterNameIsRefusedBeforeAnyScriptRuns()
    {
        var error = Assert.Throws<InvalidOperationException>(() => _printers.Install(ValidIppUri, "Front\nDesk"));
        Assert.Equal("The shared printer name is not valid for Windows.", error.Message);
    }

    [Fact]
    public void FailingScriptReportsItsOwnError()
    {
        _printers.Install(ValidIppUri, "Front Desk");
        // The first install left the printer in the stub's list, so the second one makes the
        // script fail, and its own message must come through unchanged.
        var error = Assert.Throws<InvalidOperationException>(() => _printers.Install(ValidIppUri, "Front Desk"));
        Assert.Equal("A Windows printer with this name already exists.", error.Message);
    }

    [Fact]
    public void ElevatedScriptWritesOkAfterTheWholeScript()
    {
        string resultPath = Path.GetTempFileName();
        string script = WindowsPrinterManager.BuildElevatedScript("Get-Printer | Out-Null", resultPath);
        // -EncodedCommand takes Base64 of UTF-16LE text, which is why Encoding.Unicode is used.
        using var process = System.Diagnostics.Process.Start("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script)));
        process.WaitForExit();
        // The result file holds exactly "OK" only if the wrapped command ran through to the end.
        Assert.Equal("OK", File.ReadAllText(resultPath));
    }
}
