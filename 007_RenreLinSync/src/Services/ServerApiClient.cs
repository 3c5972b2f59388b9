/*
 * Wraps one HttpClient for calls to the sync server. The constructor sets the base address, JSON
 * accept header, optional key and workstation headers and a 30-second timeout once, and each
 * method then sends a request to a relative api path. No method throws on network or HTTP failure:
 * errors are logged and turned into a response object with Success false and an ErrorMessage, or
 * into false for the bool-returning calls. Successful responses are read back as JSON into the
 * matching DTO.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RenreLin.Shared;
using RenreLin.Shared.DTOs;

namespace RenreLin.Sync.Services;

/// <summary>
/// HTTP client for API v1 server communication.
/// </summary>
public class ServerApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<ServerApiClient> _logger;
    private readonly SyncOptions _options;

    public ServerApiClient(
        HttpClient httpClient,
        SyncOptions options,
        ILogger<ServerApiClient>? logger = null)
    {
        _httpClient = httpClient;
        _options = options;
        _logger = logger ?? NullLogger<ServerApiClient>.Instance;

        // Configuration runs before any request is sent on this client, which HttpClient requires
        // for BaseAddress and Timeout changes.
        ConfigureHttpClient();
    }

    private void ConfigureHttpClient()
    {
        if (!string.IsNullOrWhiteSpace(_options.ServerUrl))
        {
            // The trailing slash makes relative paths append to the URL. With a server URL ending
            // in /app, the path api/sync lands at /app/api/sync; without the slash, /app would be
            // replaced and the request would go to /api/sync.
            var baseUrl = _options.ServerUrl.TrimEnd('/') + "/";
            _httpClient.BaseAddress = new Uri(baseUrl);
        }

        // Clearing first drops any default headers already on the injected client, so the ones
        // added below are the only defaults.
        _httpClient.DefaultRequestHeaders.Clear();
        _httpClient.DefaultRequestHeaders.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        if (!string.IsNullOrWhiteSpace(_options.ApiKey))
        {
            _httpClient.DefaultRequestHeaders.Add("X-Api-Key", _options.ApiKey);
        }

        // Guid.Empty means no workstation id is set, so the header is left off.
        if (_options.WorkstationId != Guid.Empty)
        {
            _httpClient.DefaultRequestHeaders.Add("X-Workstation-Id", _options.WorkstationId.ToString());
        }

        _httpClient.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Check if server is healthy.
    /// </summary>
    public async Task<bool> CheckHealthAsync(CancellationToken ct = default)
    {
        // Any exception, including cancellation through ct, ends as false with only the message
        // logged as a warning.
        try
        {
            var response = await _httpClient.GetAsync("api/health", ct);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Health check failed: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Register workstation with server.
    /// </summary>
    public async Task<RegisterWorkstationResponse> RegisterWorkstationAsync(
        RegisterWorkstationRequest request,
        CancellationToken ct = default)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync("api/workstations/register", request, ct);

            if (response.IsSuccessStatusCode)
            {
                return (await response.Content.ReadFromJsonAsync<RegisterWorkstationResponse>(ct))!;
            }

            // For a non-success status the raw body becomes the error text, e.g. a 409 with body
            // "exists" gives "HTTP 409: exists".
            var error = await response.Content.ReadAsStringAsync(ct);
            return new RegisterWorkstationResponse
            {
                Success = false,
                ErrorMessage = $"HTTP {(int)response.StatusCode}: {error}"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to register workstation");
            return new RegisterWorkstationResponse { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Send heartbeat to server.
    /// </summary>
    public async Task<bool> SendHeartbeatAsync(Guid workstationId, CancellationToken ct = default)
    {
        try
        {
            // The heartbeat carries no body. The workstation id travels only in the path, and only
            // the status code decides the result.
            var response = await _httpClient.PostAsync($"api/workstations/{workstationId}/heartbeat", null, ct);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Heartbeat failed: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Send sync batch to server.
    /// </summary>
    public async Task<SyncResponse> SyncBatchAsync(SyncRequest request, CancellationToken ct = default)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync("api/sync", request, ct);

            if (response.IsSuccessStatusCode)
            {
                return (await response.Content.ReadFromJsonAsync<SyncResponse>(ct))!;
            }

            var error = await response.Content.ReadAsStringAsync(ct);
            return new SyncResponse
            {
                Success = false,
                ErrorMessage = $"HTTP {(int)response.StatusCode}: {error}"
            };
        }
        catch (Exception ex)
        {
            // Logged as an error with the full exception, unlike the health check and heartbeat,
            // which log only the message as a warning.
            _logger.LogError(ex, "Sync batch failed");
            return new SyncResponse { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Upload file to server.
    /// </summary>
    public async Task<FileUploadResponse> UploadFileAsync(
        string relativePath,
        string localFilePath,
        Guid entityId,
        string entityType,
        string? checksum = null,
        CancellationToken ct = default)
    {
        try
        {
            // A missing local file fails before anything is sent to the server.
            if (!File.Exists(localFilePath))
            {
                return new FileUploadResponse { Success = false, ErrorMessage = $"Local file not found: {localFilePath}" };
            }

            using var content = new MultipartFormDataContent();
            using var fileStream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var streamContent = new StreamContent(fileStream);

            content.Add(new StringContent(entityId.ToString()), "EntityId");
            content.Add(new StringContent(entityType), "EntityType");
            content.Add(new StringContent(relativePath), "RelativePath");
            // The Checksum field is left out of the form when the checksum is null or empty.
            if (!string.IsNullOrEmpty(checksum))
            {
                content.Add(new StringContent(checksum), "Checksum");
            }
            // Only the file name, not its directory, is sent as the part's file name. The stream
            // is read while PostAsync sends and is closed when the method returns.
            content.Add(streamContent, "File", Path.GetFileName(localFilePath));

            var response = await _httpClient.PostAsync("api/files/upload", content, ct);

            if (response.IsSuccessStatusCode)
            {
                return (await response.Content.ReadFromJsonAsync<FileUploadResponse>(ct))!;
            }

            var error = await response.Content.ReadAsStringAsync(ct);
            return new FileUploadResponse { Success = false, ErrorMessage = $"HTTP {(int)response.StatusCode}: {error}" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "File upload failed for {Path}", localFilePath);
            return new FileUploadResponse { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Unlike ReleaseLockAsync, this reads the server's AcquireLockResponse on success and
    /// otherwise builds a failed one from the status and body.
    /// </summary>
    public async Task<AcquireLockResponse> AcquireLockAsync(
        AcquireLockRequest request,
        CancellationToken ct = default)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync("api/locks/acquire", request, ct);
            if (response.IsSuccessStatusCode)
            {
                return (await response.Content.ReadFromJsonAsync<AcquireLockResponse>(ct))!;
            }

            var error = await response.Content.ReadAsStringAsync(ct);
            return new AcquireLockResponse { Success = false, ErrorMessage = $"HTTP {(int)response.StatusCode}: {error}" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Acquire lock failed for document {DocId}", request.DocumentId);
            return new AcquireLockResponse { Success = false, ErrorMessage = ex.Message };
        }
    }

    public async Task<bool> ReleaseLockAsync(
        ReleaseLockRequest request,
        CancellationToken ct = default)
    {
        try
        {
            // Only the status code is used; the response body is not read.
            var response = await _httpClient.PostAsJsonAsync("api/locks/release", request, ct);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Release lock failed for document {DocId}", request.DocumentId);
            return false;
        }
    }
}
