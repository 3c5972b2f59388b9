/*
 * Wraps HTTP calls to the central server's health, upload-status, file upload and download, batch
 * sync, heartbeat and locking endpoints through one HttpClient, whose base address and API key
 * header are set in the constructor. Each endpoint method catches its own exceptions. Health
 * returns false, and upload-status and download return null. Upload, batch sync and lock
 * acquisition instead return a response with Success false and an error message, so callers check
 * results rather than catch. Heartbeat and lock release swallow every error and report nothing.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RenreLin.Shared;
using RenreLin.Shared.DTOs;

namespace RenreLin.Sync.Services;

public class ServerApiClient
{
    /// <summary>
    /// The constructor changes this client's BaseAddress and default headers, so those settings
    /// apply to every request sent through it.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly SyncOptions _options;

    public ServerApiClient(HttpClient httpClient, SyncOptions options)
    {
        _httpClient = httpClient;
        _options = options;
        
        // Ensure trailing slash for BaseAddress to support relative paths correctly
        var baseUrl = options.ServerBaseUrl.EndsWith("/") ? options.ServerBaseUrl : options.ServerBaseUrl + "/";
        _httpClient.BaseAddress = new Uri(baseUrl);
        
        if (!string.IsNullOrWhiteSpace(options.ApiKey))
        {
            // Add appends a second value to an existing custom header, so any earlier X-API-KEY is
            // removed first to keep one key per request.
            if (_httpClient.DefaultRequestHeaders.Contains("X-API-KEY"))
                _httpClient.DefaultRequestHeaders.Remove("X-API-KEY");
            
            _httpClient.DefaultRequestHeaders.Add("X-API-KEY", options.ApiKey);
        }
    }

    public async Task<bool> CheckHealthAsync(CancellationToken ct = default)
    {
        try
        {
            // Ping the API Health endpoint
            var response = await _httpClient.GetAsync("api/Health", ct);
            // Only a 2xx answer counts as healthy; network errors, timeouts and cancellation all
            // fall into the catch and read as unreachable.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<UploadStatusResponse?> CheckUploadStatusAsync(string fileHash, string fileName, CancellationToken ct = default)
    {
        try
        {
            // Both segments are escaped so a hash or name with spaces or slashes stays one path
            // segment, e.g. "a b.png" becomes "a%20b.png".
            var url = $"api/sync/upload/status/{Uri.EscapeDataString(fileHash)}/{Uri.EscapeDataString(fileName)}";
            // GetFromJsonAsync throws on a non-success status, so a 404 ends in the catch and
            // yields null, the same as a network failure.
            var response = await _httpClient.GetFromJsonAsync<UploadStatusResponse>(url, ct);
            return response;
        }
        catch
        {
            return null;
        }
    }

    public async Task<FileUploadResponse?> UploadFileAsync(string filePath, string? fileName = null, Guid? pageId = null, string? entityType = null, string? fileHash = null, CancellationToken ct = default)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            using var fileStream = System.IO.File.OpenRead(filePath);
            var fileContent = new StreamContent(fileStream);
            // Without an explicit name, the last path component is sent, e.g. "C:\scans\p1.png" is
            // uploaded as "p1.png".
            form.Add(fileContent, "file", fileName ?? Path.GetFileName(filePath));
            
            if (pageId.HasValue) 
                form.Add(new StringContent(pageId.Value.ToString()), "pageId");
            if (!string.IsNullOrEmpty(entityType)) 
                form.Add(new StringContent(entityType), "entityType");

            var response = await _httpClient.PostAsync("api/files/upload", form, ct);
            if (response.IsSuccessStatusCode)
            {
                // A JSON null body deserializes to null here, so callers must treat null as a
                // failure as well.
                return await response.Content.ReadFromJsonAsync<FileUploadResponse>(cancellationToken: ct);
            }
            
            // On a non-2xx status the raw response body becomes the error message.
            var errorContent = await response.Content.ReadAsStringAsync(ct);
            return new FileUploadResponse { Success = false, ErrorMessage = errorContent };
        }
        catch (Exception ex)
        {
            return new FileUploadResponse { Success = false, ErrorMessage = ex.Message };
        }
    }

    public async Task<byte[]?> DownloadFileAsync(Guid fileId, CancellationToken ct = default)
    {
        try
        {
            var response = await _httpClient.GetAsync($"api/files/{fileId}", ct);
            if (response.IsSuccessStatusCode)
            {
                // The whole file is buffered in memory; any non-success status yields null with no
                // reason given.
                return await response.Content.ReadAsByteArrayAsync(ct);
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<SyncResponse?> SyncBatchAsync(SyncRequest request, CancellationToken ct = default)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync("api/sync/batch", request, ct);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<SyncResponse>(cancellationToken: ct);
            }

            // The message carries both the status code and the response body so the cause is
            // recorded on each failed record.
            return new SyncResponse 
            { 
                Success = false, 
                ErrorMessage = $"Batch sync failed with status {response.StatusCode}: {await response.Content.ReadAsStringAsync(ct)}" 
            };
        }
        catch (Exception ex)
        {
            return new SyncResponse 
            { 
                Success = false, 
                ErrorMessage = ex.Message 
            };
        }
    }

    public async Task SendHeartbeatAsync(Guid workstationId, CancellationToken ct = default)
    {
        try
        {
            // The request has no body; the workstation is identified only by the route.
            var response = await _httpClient.PostAsync($"api/dashboard/heartbeat/{workstationId}", null, ct);
            // Ignore non-success responses for background heartbeat silently
        }
        catch { }
    }

    public async Task<AcquireLockResponse?> AcquireLockAsync(AcquireLockRequest request, CancellationToken ct = default)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync("api/locking/acquire", request, ct);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<AcquireLockResponse>(cancellationToken: ct);
            }
            
            // If conflict (423), return error
            return new AcquireLockResponse 
            { 
                Success = false, 
                ErrorMessage = $"Failed to acquire lock: {response.StatusCode}" 
            };
        }
        catch (Exception ex)
        {
            return new AcquireLockResponse { Success = false, ErrorMessage = ex.Message };
        }
    }

    public async Task ReleaseLockAsync(ReleaseLockRequest request, CancellationToken ct = default)
    {
        try
        {
            // The response is not inspected, so callers cannot tell whether the lock was actually
            // released.
            await _httpClient.PostAsJsonAsync("api/locking/release", request, ct);
        }
        catch { }
    }
}
