/*
 * Talks to SeldeLin Cloud with JSON bodies in snake_case. Sign-in, heartbeat, device registration
 * and print history carry the Server ID and password; the printer calls carry the device token as
 * a bearer token. Every failure, from an unreachable server to an unreadable reply, is thrown as
 * ApiError, whose StatusCode is the HTTP status, or 0 when no answer came.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace SeldeLin.Client;

internal sealed class SeldeLinApi(string baseUrl) : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly HttpClient _http = new() { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// The reply carries server_id and server_name.
    /// </summary>
    public Task<JsonElement> LoginAsync(string serverId, string password) =>
        SendAsync<JsonElement>(HttpMethod.Post, "api/login", null, new { serverId, password });

    public Task HeartbeatAsync(string serverId, string password, string deviceId, string clientName) =>
        SendAsync<JsonElement>(HttpMethod.Post, "api/heartbeat", null, new { serverId, password, deviceId, clientName });

    public async Task<string> RegisterDeviceAsync(string serverId, string password, string deviceId, string clientName) =>
        (await SendAsync<JsonElement>(HttpMethod.Post, "api/devices", null, new { serverId, password, deviceId, clientName }))
        .StringProperty("device_token", "");

    public Task<List<PrinterRow>> ListPrintersAsync(string deviceToken) =>
        SendAsync<List<PrinterRow>>(HttpMethod.Get, "api/printers", deviceToken, null);

    /// <summary>
    /// Returns the secure IPP URI under which the cloud serves this printer to this device.
    /// </summary>
    public async Task<string> RegisterIppPrinterAsync(string deviceToken, string printerName) =>
        (await SendAsync<JsonElement>(HttpMethod.Post, "api/ipp-printers", deviceToken, new { printerName }))
        .StringProperty("ipp_uri", "");

    public Task RemoveIppPrinterAsync(string deviceToken, string printerName) =>
        SendAsync<JsonElement>(HttpMethod.Delete, "api/ipp-printers/" + Uri.EscapeDataString(printerName), deviceToken, null);

    public async Task<IReadOnlyList<PrintJob>> PrintHistoryAsync(string serverId, string password) =>
        await SendAsync<List<PrintJob>>(HttpMethod.Post, "api/history", null, new { serverId, password });

    private async Task<T> SendAsync<T>(HttpMethod method, string path, string? deviceToken, object? body)
    {
        using var request = new HttpRequestMessage(method, path);
        if (deviceToken is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        HttpResponseMessage response;
        string text;
        try
        {
            response = await _http.SendAsync(request);
            text = await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new ApiError(0, $"Could not reach SeldeLin Cloud: {ex.Message}");
        }
        using (response)
        {
            int status = (int)response.StatusCode;
            string answered = $"SeldeLin Cloud answered {status} {response.ReasonPhrase}.";
            try
            {
                // A body-less success, such as 204, reads as JSON null.
                var reply = JsonSerializer.Deserialize<JsonElement>(text.Length == 0 ? "null" : text, Json);
                if (!response.IsSuccessStatusCode) throw new ApiError(status, reply.StringProperty("error", answered));
                return reply.Deserialize<T>(Json)!;
            }
            catch (JsonException ex)
            {
                throw new ApiError(status, response.IsSuccessStatusCode ? $"SeldeLin Cloud sent a reply that could not be read: {ex.Message}" : answered);
            }
        }
    }

    public void Dispose() => _http.Dispose();
}

internal sealed class ApiError(int statusCode, string message) : Exception(message)
{
    /// <summary>
    /// The HTTP status of the reply, or 0 when the server could not be reached.
    /// </summary>
    public int StatusCode { get; } = statusCode;
}

internal sealed class PrinterRow
{
    public string Name { get; init; } = "";
    public string ServerName { get; init; } = "";
    public string Status { get; init; } = "";
    public bool IsDefault { get; init; }
}

/// <summary>
/// The history grid binds these property names.
/// </summary>
internal sealed class PrintJob
{
    public DateTime CreatedAt { get; init; }
    public string PrinterName { get; init; } = "";
    public string FileName { get; init; } = "";
    public string Status { get; init; } = "";
}

internal static class JsonElementExtensions
{
    /// <summary>
    /// The named string property of an object, else the fallback.
    /// </summary>
    public static string StringProperty(this JsonElement element, string name, string fallback) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : fallback;
}
