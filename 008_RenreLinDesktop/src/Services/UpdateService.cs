using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using Velopack;
using RenreLin.Domain.Interfaces;
using RenreLin.License;
using RenreLin.Application.Services;

namespace RenreLin.Services
{
    /// <summary>
    /// Kết quả kiểm tra bản cập nhật nhị phân từ dịch vụ đám mây.
    /// </summary>
    public class AppUpdateCheckResult
    {
        public bool IsUpdateAvailable { get; set; }
        public bool HasPendingRelease { get; set; }
        public string LatestVersion { get; set; }
        public bool IsMandatory { get; set; }
        public string ReleaseNotes { get; set; }
        public UpdateInfo VelopackUpdateInfo { get; set; }
        public string ErrorMessage { get; set; }
        public bool HasBinaryPackage { get; set; }
        public string PrimaryDownloadUrl { get; set; }
    }

    /// <summary>
    /// Dịch vụ kiểm tra và tải bản cập nhật nhị phân của ứng dụng.
    /// </summary>
    public class UpdateService
    {
        private const string LocalFallbackServerUrl = "http://localhost:5100";
        private readonly HttpClient _httpClient;
        private string? _lastResolvedUpdateSourceUrl;

        public event EventHandler<int>? DownloadProgressChanged;
        public event EventHandler<string>? UpdateStatusChanged;

        private readonly string _defaultServerUrl = "https://updates.example/admin";

        public UpdateService()
        {
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        /// <summary>
        /// So sánh trực tiếp hai chuỗi phiên bản semantic (vd: 1.0.4.2 > 1.0.4.1).
        /// </summary>
        public static bool IsVersionNewer(string? newVer, string? currentVer)
        {
            if (Version.TryParse(newVer, out var v1) && Version.TryParse(currentVer, out var v2))
            {
                return v1 > v2;
            }
            return string.Compare(newVer, currentVer, StringComparison.OrdinalIgnoreCase) > 0;
        }

        public async Task<AppUpdateCheckResult> CheckForUpdatesAsync(string? serverUrl = null, string channel = "stable")
        {
            var baseUrl = string.IsNullOrWhiteSpace(serverUrl) ? _defaultServerUrl : serverUrl.Trim().TrimEnd('/');
            var cleanChannel = string.IsNullOrWhiteSpace(channel) ? "stable" : channel.Trim().ToLowerInvariant();
            var result = new AppUpdateCheckResult();

            try
            {
                var deviceId = MachineFingerprint.GetDeviceId();
                var currentVersion = GetCurrentAppVersion();
                var osArch = Environment.Is64BitOperatingSystem ? "x64" : "x86";

                bool serverReportsUpdateAvailable = false;
                var effectiveServer = baseUrl;

                // Server custom API nếu có
                var candidateServers = new List<string> { baseUrl };
#if DEBUG
                if (!string.Equals(baseUrl, LocalFallbackServerUrl, StringComparison.OrdinalIgnoreCase))
                    candidateServers.Add(LocalFallbackServerUrl);
#endif

                foreach (var serverCandidate in candidateServers)
                {
                    var checkUrl = $"{serverCandidate}/api/v1/updates/check?appCode=mimerio-desktop&currentVersion={Uri.EscapeDataString(currentVersion)}&channel={Uri.EscapeDataString(cleanChannel)}&os=Windows&architecture={osArch}&deviceId={Uri.EscapeDataString(deviceId)}";

                    try
                    {
                        using var resp = await _httpClient.GetAsync(checkUrl);
                        if (!resp.IsSuccessStatusCode)
                            continue;

                        var responseJson = (await resp.Content.ReadAsStringAsync()).Trim();
                        if (!responseJson.StartsWith("{", StringComparison.Ordinal))
                            continue;

                        using var doc = JsonDocument.Parse(responseJson);
                        var root = doc.RootElement;
                        effectiveServer = serverCandidate;

                        if (root.TryGetProperty("UpdateAvailable", out var uaProp) || root.TryGetProperty("updateAvailable", out uaProp))
                        {
                            serverReportsUpdateAvailable = uaProp.GetBoolean();
                        }

                        if (root.TryGetProperty("Mandatory", out var mandProp) || root.TryGetProperty("mandatory", out mandProp))
                        {
                            result.IsMandatory = mandProp.GetBoolean();
                        }

                        if (root.TryGetProperty("ReleaseNotes", out var noteProp) || root.TryGetProperty("releaseNotes", out noteProp))
                        {
                            result.ReleaseNotes = noteProp.GetString();
                        }

                        if (root.TryGetProperty("LatestVersion", out var verProp) || root.TryGetProperty("latestVersion", out verProp))
                        {
                            result.LatestVersion = verProp.GetString();
                        }

                        if (root.TryGetProperty("PrimaryDownloadUrl", out var dlProp) || root.TryGetProperty("primaryDownloadUrl", out dlProp))
                        {
                            result.PrimaryDownloadUrl = dlProp.GetString();
                        }

                        if (serverReportsUpdateAvailable || !string.IsNullOrEmpty(result.LatestVersion) || serverCandidate == candidateServers[^1])
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        // Thử server tiếp theo
                    }
                }

                // Thử kiểm tra gói binary Velopack (nếu server hỗ trợ)
                var velopackSourceUrl = effectiveServer + "/api/v1/updates/releases/" + cleanChannel;
                _lastResolvedUpdateSourceUrl = velopackSourceUrl;
                Exception? velopackFeedError = null;

                try
                {
                    var velopackOptions = new UpdateOptions
                    {
                        ExplicitChannel = cleanChannel
                    };

                    var updateManager = new UpdateManager(velopackSourceUrl, velopackOptions);

                    // Velopack chỉ hoạt động khi ứng dụng được cài đặt dưới dạng installer .exe
                    if (updateManager.IsInstalled)
                    {
                        var updateInfo = await updateManager.CheckForUpdatesAsync();

                        if (updateInfo != null)
                        {
                            result.IsUpdateAvailable = true;
                            result.HasBinaryPackage = true;
                            result.VelopackUpdateInfo = updateInfo;
                            result.LatestVersion = updateInfo.TargetFullRelease.Version.ToString();

                            return result;
                        }
                    }
                }
                catch (Exception ex)
                {
                    velopackFeedError = ex;
                }

                if (serverReportsUpdateAvailable && !string.IsNullOrEmpty(result.LatestVersion))
                {
                    result.IsUpdateAvailable = true;
                    result.HasBinaryPackage = !string.IsNullOrEmpty(result.PrimaryDownloadUrl);
                    return result;
                }

                // Bản phát hành mới (Pending) chưa có gói binary
                if (!string.IsNullOrEmpty(result.LatestVersion) && IsVersionNewer(result.LatestVersion, currentVersion))
                {
                    result.IsUpdateAvailable = false;
                    result.HasPendingRelease = true;
                    result.HasBinaryPackage = false;
                    return result;
                }

                result.IsUpdateAvailable = false;
                result.HasPendingRelease = false;
                result.HasBinaryPackage = false;

                if (velopackFeedError != null && string.IsNullOrEmpty(result.LatestVersion))
                {
                    result.ErrorMessage = LocalizationService.Instance["SetI.T075"];
                }

                return result;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        public async Task<bool> DownloadUpdatesAsync(UpdateInfo updateInfo, string? serverUrl = null, string channel = "stable")
        {
            try
            {
                UpdateStatusChanged?.Invoke(this, LocalizationService.Instance["updsvc.S002"]);

                var manager = new UpdateManager(
                    ResolveUpdateSourceUrl(serverUrl, channel),
                    new UpdateOptions { ExplicitChannel = channel });

                await manager.DownloadUpdatesAsync(updateInfo, progressPercent =>
                {
                    DownloadProgressChanged?.Invoke(this, progressPercent);
                });

                UpdateStatusChanged?.Invoke(this, LocalizationService.Instance["updsvc.S001"]);
                return true;
            }
            catch (Exception ex)
            {
                UpdateStatusChanged?.Invoke(this, LocalizationService.Instance.Format("updsvc.T003", ex.Message));
                return false;
            }
        }

        public void ApplyAndRestart(UpdateInfo updateInfo, string? serverUrl = null, string channel = "stable")
        {
            var manager = new UpdateManager(
                ResolveUpdateSourceUrl(serverUrl, channel),
                new UpdateOptions { ExplicitChannel = channel });

            manager.ApplyUpdatesAndRestart(updateInfo);
        }

        private string ResolveUpdateSourceUrl(string? serverUrl, string channel)
        {
            if (!string.IsNullOrWhiteSpace(_lastResolvedUpdateSourceUrl))
                return _lastResolvedUpdateSourceUrl;

            var baseUrl = string.IsNullOrWhiteSpace(serverUrl) ? _defaultServerUrl : serverUrl.Trim().TrimEnd('/');
            var cleanChannel = string.IsNullOrWhiteSpace(channel) ? "stable" : channel.Trim().ToLowerInvariant();
            return baseUrl + "/api/v1/updates/releases/" + cleanChannel;
        }

        public static string GetCurrentAppVersion()
        {
            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            if (assembly != null)
            {
                var version = assembly.GetName().Version;
                if (version != null)
                {
                    return version.Revision > 0
                        ? $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}"
                        : $"{version.Major}.{version.Minor}.{version.Build}";
                }
            }

            return "2.0.0";
        }
    }
}
