/*
 * Manages scan profiles through the injected repository and tries to keep a single default
 * profile. Creating or updating a default profile first clears the flag on the others, and
 * deleting the default hands the flag to another profile before the delete. Reading the full list
 * first seeds two built-in A4 profiles when the store is empty, so callers never see an empty list
 * on first use. Seeding and default handling both go through the same repository calls, one update
 * per changed profile.
 */
using System.Text.Json;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
namespace RenreLin.Application.Services;

public class ScanProfileService
{
    /// <summary>
    /// Every read and write goes through this repository; the service keeps no cached state of its
    /// own.
    /// </summary>
    private readonly IScanProfileRepository _scanProfileRepository;

    public ScanProfileService(IScanProfileRepository scanProfileRepository)
    {
        _scanProfileRepository = scanProfileRepository;
    }

    public async Task<IReadOnlyList<ScanProfile>> GetAllProfilesAsync(CancellationToken ct = default)
    {
        // Seeding runs before the read, so an empty store returns the two seeded profiles from
        // this call. Deleting every profile causes a fresh seed on the next call.
        await EnsureSeedProfilesAsync(ct);
        return await _scanProfileRepository.GetAllAsync(ct);
    }

    public async Task<ScanProfile?> GetProfileByIdAsync(Guid id, CancellationToken ct = default)
    {
        // There is no seeding here, so on an empty store this simply gets whatever the repository
        // returns for an unknown id.
        return await _scanProfileRepository.GetByIdAsync(id, ct);
    }

    public async Task<ScanProfile> CreateProfileAsync(ScanProfile profile, CancellationToken ct = default)
    {
        // Guid.Empty is passed because the new profile is not stored yet, so every existing
        // default is cleared before it is added.
        if (profile.IsDefault)
        {
            // Vô hiệu hóa mặc định của tất cả profile khác
            await ResetOtherDefaultsAsync(Guid.Empty, ct);
        }
        // The add comes after the reset, so the loop in ResetOtherDefaultsAsync never sees the new
        // profile.
        return await _scanProfileRepository.AddAsync(profile, ct);
    }

    public async Task UpdateProfileAsync(ScanProfile profile, CancellationToken ct = default)
    {
        if (profile.IsDefault)
        {
            // The profile's own id is excluded so its stored record is left to the UpdateAsync
            // call below.
            await ResetOtherDefaultsAsync(profile.Id, ct);
        }
        await _scanProfileRepository.UpdateAsync(profile, ct);
    }

    public async Task DeleteProfileAsync(Guid id, CancellationToken ct = default)
    {
        // An unknown id makes the whole method a no-op.
        var profile = await _scanProfileRepository.GetByIdAsync(id, ct);
        if (profile != null)
        {
            if (profile.IsDefault)
            {
                // Gán mặc định cho profile khác nếu xóa mặc định
                var all = await _scanProfileRepository.GetAllAsync(ct);
                // The replacement is simply the first other profile in the repository's order. If
                // the deleted profile was the only one, no default remains.
                var next = all.FirstOrDefault(x => x.Id != id);
                if (next != null)
                {
                    next.IsDefault = true;
                    await _scanProfileRepository.UpdateAsync(next, ct);
                }
            }
            // The delete runs after the promotion, so a failure during promotion leaves the old
            // default in place.
            await _scanProfileRepository.DeleteAsync(id, ct);
        }
    }

    public async Task EnsureSeedProfilesAsync(CancellationToken ct = default)
    {
        // Seeding depends only on the count being zero, not on whether these particular profiles
        // exist.
        var count = await _scanProfileRepository.CountAsync(ct);
        if (count == 0)
        {
            // Tạo profile mặc định cho A4 đen trắng
            var defaultA4 = new ScanProfile
            {
                Name = "Cấu hình mặc định (A4 - 300 DPI)",
                Description = "Cấu hình chuẩn cho quét tài liệu văn bản thông thường",
                Source = Domain.Enums.ScanSource.Feeder,
                Duplex = true,
                Resolution = 300,
                ColorMode = Domain.Enums.ColorMode.BlackWhite,
                PaperSize = Domain.Enums.PaperSize.A4,
                ImageFormat = "TIFF",
                AutoDeskew = true,
                AutoCrop = true,
                BlankPageAction = "Flag",
                IsDefault = true,
                NamingTemplate = "{ProjectCode}_{BatchCode}_{DocumentCode}",
                OcrConfigJson = JsonSerializer.Serialize(new
                {
                    OcrModelLanguage = "vie+eng",
                    EnableOcr = true,
                    EnableDocumentCode = true,
                    OcrDpi = 80,
                    Psm = 3,
                    Oem = 3,
                    EnableToeic = true
                }),
                ProcessingConfigJson = JsonSerializer.Serialize(new
                {
                    BlankMinInkPixels = 895,
                    BlankInkThreshold = 97,
                    BlankWhitePercent = 98.5,
                    DespeckleLevel = 1,
                    ParallelPages = 0,
                    RotateDegrees = 0,
                    OutputFolder = "",
                    FilePrefix = "",
                    AdaptiveBlockSize = 15.0,
                    AdaptiveC = 3,
                    SharpenAmount = 1.2,
                    MaxSkewDegrees = 10.0,
                    SkewDetectionMethod = "Otsu",
                    BinarizationThreshold = 128,
                    BlackThreshold = 200,
                    WhiteThreshold = 50.0,
                    MinBlobSize = 300,
                    DirectoryHealthRatio = 0.75,
                    DirectoryHealthMinDpi = 25,
                    DirectoryHealthMinSideMatches = 7,
                    DirectoryAlignmentMaxOffsetMm = 5.0,
                    DirectoryAlignmentRequiredMmlvi = 12.0,
                    DirectoryAlignmentRequiredHighlighter = 15.0
                })
            };
            // The black-and-white TIFF profile is stored first and is the only seeded default.
            await _scanProfileRepository.AddAsync(defaultA4, ct);
            
            // Tạo profile mặc định cho A4 màu chất lượng cao
            var colorProfile = new ScanProfile
            {
                Name = "Cấu hình quét chất lượng cao (300 DPI Color)",
                Description = "Thích hợp cho quét tài liệu có màu, tài liệu pháp lý cần lưu trữ chi tiết",
                Source = Domain.Enums.ScanSource.Feeder,
                Duplex = true,
                Resolution = 300,
                ColorMode = Domain.Enums.ColorMode.Color,
                PaperSize = Domain.Enums.PaperSize.A4,
                ImageFormat = "JPEG",
                AutoDeskew = true,
                AutoCrop = true,
                BlankPageAction = "Remove",
                IsDefault = false,
                NamingTemplate = "{ProjectCode}_{BatchCode}_{DocumentCode}_{Seq}",
                OcrConfigJson = JsonSerializer.Serialize(new
                {
                    OcrModelLanguage = "vie+eng",
                    EnableOcr = true,
                    EnableDocumentCode = true,
                    OcrDpi = 80,
                    Psm = 3,
                    Oem = 3,
                    EnableToeic = true
                }),
                ProcessingConfigJson = JsonSerializer.Serialize(new
                {
                    BlankMinInkPixels = 1023,
                    BlankInkThreshold = 98,
                    BlankWhitePercent = 99.0,
                    DespeckleLevel = 2,
                    ParallelPages = 0,
                    RotateDegrees = 0,
                    OutputFolder = "",
                    FilePrefix = "",
                    AdaptiveBlockSize = 20.0,
                    AdaptiveC = 5,
                    SharpenAmount = 1.5,
                    MaxSkewDegrees = 15.0,
                    SkewDetectionMethod = "Otsu",
                    BinarizationThreshold = 128,
                    BlackThreshold = 300,
                    WhiteThreshold = 60.0,
                    MinBlobSize = 300,
                    DirectoryHealthRatio = 0.75,
                    DirectoryHealthMinDpi = 25,
                    DirectoryHealthMinSideMatches = 7,
                    DirectoryAlignmentMaxOffsetMm = 5.0,
                    DirectoryAlignmentRequiredMmlvi = 12.0,
                    DirectoryAlignmentRequiredHighlighter = 15.0
                })
            };
            // The color JPEG profile is added as a non-default alternative with a different
            // blank-page action and naming template.
            await _scanProfileRepository.AddAsync(colorProfile, ct);
        }
    }

    /// <summary>
    /// Loads every profile and issues one UpdateAsync per profile that loses its default flag. The
    /// profile whose id matches activeProfileId is skipped even if it is already default.
    /// </summary>
    private async Task ResetOtherDefaultsAsync(Guid activeProfileId, CancellationToken ct)
    {
        var all = await _scanProfileRepository.GetAllAsync(ct);
        foreach (var p in all)
        {
            if (p.Id != activeProfileId && p.IsDefault)
            {
                p.IsDefault = false;
                await _scanProfileRepository.UpdateAsync(p, ct);
            }
        }
    }
}
