using System.Diagnostics;

// The tests share the process's environment variables and the printer stand-in's file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeldeLin.Client.Tests;

/// <summary>
/// Runs the cloud stand-in (stubs/cloud, built beside the tests) on a free loopback port for one test class.
/// </summary>
public sealed class CloudStandIn : IDisposable
{
    private readonly Process _process;

    public CloudStandIn()
    {
        _process = Process.Start(new ProcessStartInfo("dotnet", "CloudStub.dll --urls http://127.0.0.1:0")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true
        })!;
        string? line;
        do line = _process.StandardOutput.ReadLine(); while (line is not null && !line.Contains("Now listening on: "));
        Url = (line ?? throw new InvalidOperationException("The cloud stand-in did not start."))[line.IndexOf("http", StringComparison.Ordinal)..].Trim() + "/";
        _ = _process.StandardOutput.ReadToEndAsync();
    }

    public string Url { get; }

    public void Dispose()
    {
        _process.Kill(true);
        _process.Dispose();
    }
}
