namespace SeldeLin.Client.Tests;

public sealed class SeldeLinApiTests(CloudStandIn cloud) : IClassFixture<CloudStandIn>
{
    [Fact]
    public async Task SignInRegistersTheDeviceAndListsThePrinters()
    {
        using var api = new SeldeLinApi(cloud.Url);
        var login = await api.LoginAsync("demo-office", "office-pass");
        Assert.Equal("Demo Office", login.StringProperty("server_name", ""));
        await api.HeartbeatAsync("demo-office", "office-pass", "device-1", "test-host");
        string token = await api.RegisterDeviceAsync("demo-office", "office-pass", "device-1", "test-host");
        var printers = await api.ListPrintersAsync(token);
        // The printers come back in the account's list order, so the order is part of the check.
        Assert.Equal(["Front Desk", "Plotter"], printers.Select(printer => printer.Name));
        Assert.Equal("Front Desk", Assert.Single(printers, printer => printer.IsDefault).Name);
    }

    [Fact]
    public async Task WrongPasswordGives401()
    {
        using var api = new SeldeLinApi(cloud.Url);
        var error = await Assert.ThrowsAsync<ApiError>(() => api.LoginAsync("demo-office", "wrong"));
        Assert.Equal(401, error.StatusCode);
    }

    [Fact]
    public async Task PrintHistoryReturnsTheAccountsJobs()
    {
        using var api = new SeldeLinApi(cloud.Url);
        var jobs = await api.PrintHistoryAsync("demo-office", "office-pass");
        Assert.Equal(["invoice-1042.pdf", "floor-plan.pdf"], jobs.Select(job => job.FileName));
        Assert.Equal(new DateTime(2026, 12, 1, 9, 30, 0), jobs[0].CreatedAt);
    }

    [Fact]
    public async Task UnreachableServerGivesStatusZero()
    {
        // A failed connection raises HttpRequestException, which SendAsync turns into status 0.
        using var api = new SeldeLinApi("http://127.0.0.1:1/");
        var error = await Assert.ThrowsAsync<ApiError>(() => api.LoginAsync("demo-office", "office-pass"));
        Assert.Equal(0, error.StatusCode);
    }
}
