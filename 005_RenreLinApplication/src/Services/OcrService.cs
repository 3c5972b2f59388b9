/*
 * Runs OCR on page images through an injected engine. When the page has a rotation of 90, 180 or
 * 270, the image is rotated in memory first. The engine can also be given a user rectangle, or the
 * top and bottom bands used for reading page numbers. After a successful full-page run, the text
 * goes to the search index and the result is written as indented JSON, named by the page id, into
 * the batch's OCR folder. That folder is found by walking from page to document, batch and
 * project. The page's OCR and QC status are then saved through the page repository.
 * GetPageOcrResultAsync reads that JSON back, trying fallback locations, and
 * SavePageOcrResultAsync overwrites it with a supplied result.
 */
using System.Collections.Generic;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats.Png;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Ocr.Abstractions;
using System.Text.Json;

namespace RenreLin.Application.Services;

public class OcrService
{
    private readonly IOcrEngine _ocrEngine;
    private readonly IPageRepository _pageRepository;
    private readonly SearchService _searchService;
    private readonly IStorageService _storageService;
    private readonly IProjectRepository _projectRepository;
    private readonly IBatchRepository _batchRepository;
    private readonly IDocumentRepository _documentRepository;

    public OcrService(IOcrEngine ocrEngine, IPageRepository pageRepository, SearchService searchService, IStorageService storageService, IProjectRepository projectRepository, IBatchRepository batchRepository, IDocumentRepository documentRepository)
    {
        _ocrEngine = ocrEngine;
        _pageRepository = pageRepository;
        _searchService = searchService;
        _storageService = storageService;
        _projectRepository = projectRepository;
        _batchRepository = batchRepository;
        _documentRepository = documentRepository;
    }

    /// <summary>
    /// Returns the engine's result whether or not it succeeded. The page argument itself is changed
    /// (OcrStatus, OcrConfidence, possibly QcStatus) before the stored copy is updated. Empty
    /// strings are sent to indexing when no project or document code is given.
    /// </summary>
    public async Task<OcrResult> RecognizePageAsync(Page page, OcrProfile profile, string? projectCode = null, string? documentCode = null, CancellationToken ct = default)
    {
        // The processed image is used unless ProcessedFilePath is null, in which case the original
        // is read.
        var filePath = page.ProcessedFilePath ?? page.OriginalFilePath;

        OcrResult ocrResult;
        // Nếu có xoay ảnh, xoay ảnh trước khi OCR
        if (page.Rotation != 0)
        {
            // Xoay ảnh và lưu buffer tạm, không chỉnh sửa file gốc
            try
            {
                // Only exact values of 90, 180 and 270 rotate the image. Any other non-zero value
                // falls through the switch, and the unrotated image is still sent to the engine as
                // bytes.
                using var img = await Image.LoadAsync(filePath);
                switch (page.Rotation)
                {
                    case 90:
                        img.Mutate(x => x.Rotate(RotateMode.Rotate90));
                        break;
                    case 180:
                        img.Mutate(x => x.Rotate(RotateMode.Rotate180));
                        break;
                    case 270:
                        img.Mutate(x => x.Rotate(RotateMode.Rotate270));
                        break;
                }
                using var ms = new MemoryStream();
                // Re-encodes in the source file's detected format, or in PNG when detection yields
                // null, because the engine gets bytes here rather than a path.
                await img.SaveAsync(ms, Image.DetectFormat(filePath) ?? PngFormat.Instance, ct);
                var imageBytes = ms.ToArray();
                ocrResult = await _ocrEngine.RecognizeAsync(imageBytes, profile, ct);
            }
            catch (Exception ex)
            {
                // Any exception in this branch, from loading, rotating, encoding or the engine,
                // becomes a failed result, so the page is marked Failed below instead of the
                // exception propagating.
                ocrResult = new OcrResult { Success = false, ErrorMessage = $"Lỗi xoay ảnh trước khi OCR: {ex.Message}" };
            }
        }
        else
        {
            // Không xoay, OCR trực tiếp từ file gốc
            ocrResult = await _ocrEngine.RecognizeAsync(filePath, profile, ct);
        }

        if (ocrResult.Success)
        {
            page.OcrStatus = OcrStatus.Completed;
            // The stored value is rounded to one decimal, for example a mean of 87.46 is stored as
            // 87.5.
            page.OcrConfidence = Math.Round(ocrResult.MeanConfidence, 1);

            // Index search
            if (!string.IsNullOrWhiteSpace(ocrResult.FullText))
            {
                // Runs only for non-blank text and before the JSON file is written. An exception
                // here is not caught, so the page status update below is not reached.
                await _searchService.IndexPageAsync(page.Id, page.DocumentId, projectCode ?? "", documentCode ?? "", page.PageNumber, ocrResult.FullText, ct);
            }
            
            // Lưu kết quả OCR mà không thay đổi file gốc
            try
            {
                // If the document, batch or project is missing, no JSON is written. Any file or
                // lookup exception is ignored, so the status update still runs.
                var docEntity = await _documentRepository.GetByIdAsync(page.DocumentId, ct);
                if (docEntity != null)
                {
                    var batchEntity = await _batchRepository.GetByIdAsync(docEntity.BatchId, ct);
                    if (batchEntity != null)
                    {
                        var projectEntity = await _projectRepository.GetByIdAsync(batchEntity.ProjectId, ct);
                        if (projectEntity != null)
                        {
                            var ocrFolder = _storageService.GetOcrPath(projectEntity.StoragePath, batchEntity.Code);
                            Directory.CreateDirectory(ocrFolder);
                            // The file name is the page id's default string form, which is the
                            // first name GetPageOcrResultAsync looks for.
                            var ocrFilePath = Path.Combine(ocrFolder, $"{page.Id}.json");
                            var json = System.Text.Json.JsonSerializer.Serialize(ocrResult, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                            await File.WriteAllTextAsync(ocrFilePath, json, ct);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Compares the unrounded mean against the threshold. With a threshold of 80, a mean of
            // 79.9 flags the page and 80 does not. A result at or above the threshold leaves
            // QcStatus as it was.
            if (ocrResult.MeanConfidence < profile.ConfidenceThreshold)
            {
                page.QcStatus = QcStatus.NeedsReview;
            }
        }
        else
        {
            page.OcrStatus = OcrStatus.Failed;
        }

        // Tải lại page từ repository để đảm bảo thay đổi được lưu đúng
        var pageEntity = await _pageRepository.GetByIdAsync(page.Id, ct);
        // When no stored page is found, nothing is persisted and only the in-memory page carries
        // the new status. When the repository returns a different instance, the three status
        // fields are copied onto it before saving.
        if (pageEntity != null)
        {
            // Cập nhật thay đổi trạng thái OCR vào entity được tải lại
            if (pageEntity != page)
            {
                pageEntity.OcrStatus = page.OcrStatus;
                pageEntity.OcrConfidence = page.OcrConfidence;
                pageEntity.QcStatus = page.QcStatus;
            }
            await _pageRepository.UpdateAsync(pageEntity, ct);
        }
        
        return ocrResult;
    }

    /// <summary>
    /// OCRs a rectangle given in pixel coordinates of the rotated page. Out-of-range values are
    /// clamped into the image rather than rejected. Every path returns a non-null result: a failed
    /// result for a missing file, a failed crop or any other error. Cancellation is rethrown.
    /// </summary>
    public async Task<OcrResult?> RecognizeRegionAsync(Page page, int roiX, int roiY, int roiWidth, int roiHeight, OcrProfile profile, CancellationToken ct = default)
    {
        try
        {
            var filePath = page.ProcessedFilePath ?? page.OriginalFilePath;
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return new OcrResult { Success = false, ErrorMessage = "Không tìm thấy tệp ảnh của trang." };
            }

            using var image = await Image.LoadAsync(filePath);
            // Rotation is applied before clamping, so the ROI refers to the rotated image, whose
            // width and height swap for 90 and 270.
            ApplyRotation(image, page.Rotation);

            // For a 1000×800 image: x=-10 becomes 0; x=950 with width 200 keeps x=950 and cuts the
            // width to 50; width 0 becomes 1; y=900 becomes 799 with a height of 1.
            var x = Math.Clamp(roiX, 0, Math.Max(0, image.Width - 1));
            var y = Math.Clamp(roiY, 0, Math.Max(0, image.Height - 1));
            var width = Math.Clamp(roiWidth, 1, Math.Max(1, image.Width - x));
            var height = Math.Clamp(roiHeight, 1, Math.Max(1, image.Height - y));
            var rect = new Rectangle(x, y, width, height);

            var regionResult = await RecognizeCropAsync(image, rect, profile, ct);
            if (regionResult == null)
            {
                return new OcrResult { Success = false, ErrorMessage = "Không thể cắt vùng chọn ROI để nhận dạng." };
            }

            if (regionResult.Success)
            {
                foreach (var block in regionResult.Blocks)
                {
                    foreach (var line in block.Lines)
                    {
                        // Shift coordinates from crop-local back to page-space.
                        line.X += x;
                        line.Y += y;
                        // Blocks and lines are iterated directly, but the word list may be null,
                        // so lines are shifted even when they have no words.
                        if (line.Words != null)
                        {
                            foreach (var word in line.Words)
                            {
                                word.X += x;
                                word.Y += y;
                            }
                        }
                    }
                }
            }

            return regionResult;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that callers can stop; every other exception becomes a
            // failed result below.
            throw;
        }
        catch (Exception ex)
        {
            return new OcrResult { Success = false, ErrorMessage = $"Lỗi OCR vùng chọn ROI: {ex.Message}" };
        }
    }

    // =========================================================
    // PAGE-NUMBER REGION OCR  (dual-crop: top + bottom band)
    // =========================================================

    /// <summary>
    /// Performs OCR on the header and footer bands of a page image,
    /// using two crops instead of the full page, and composes the results.
    /// </summary>
    /// <param name="page">The page whose image should be read.</param>
    /// <param name="profile">OCR profile used for both crops.</param>
    /// <param name="bandRatio">
    /// Fraction (0.05–0.3) of the image height used as the top and bottom band.
    /// Default <c>0.15</c> (15 %).
    /// </param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>
    /// Composed result with the image size and band height,
    /// or <c>null</c> when the image cannot be loaded or processed.
    /// </returns>
    public async Task<PageNumberRegionOcrResult?> RecognizePageNumberRegionsAsync(
        Page page,
        OcrProfile profile,
        double bandRatio = 0.15,
        CancellationToken ct = default)
    {
        // Declared outside the try so the finally block disposes it on every exit, including early
        // returns and exceptions.
        Image? image = null;
        try
        {
            var filePath = page.ProcessedFilePath ?? page.OriginalFilePath;
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return null;

            image = await Image.LoadAsync(filePath);
            ApplyRotation(image, page.Rotation);

            var imageW = image.Width;
            var imageH = image.Height;
            if (imageW <= 0 || imageH <= 0) return null;

            // The ratio is clamped to 0.05–0.3 and the band is kept between 1 and a third of the
            // height. For a height of 2000: 0.15 gives 300, and 0.5 is clamped to 0.3, giving 600.
            // For a height of 2, 0.05×2 rounds to 0 and becomes 1.
            var bandHeight = Math.Clamp(
                (int)Math.Round(imageH * Math.Clamp(bandRatio, 0.05, 0.3)),
                1,
                Math.Max(1, imageH / 3));

            var topRect    = new Rectangle(0, 0,              imageW, bandHeight);
            // Both bands have the same height. They overlap only on very short images, for example
            // a height of 1, where both cover row 0.
            var bottomRect = new Rectangle(0, imageH - bandHeight, imageW, bandHeight);

            // The crops run one after the other on the same rotated image. Either result is null
            // when its crop or engine call throws, and both are passed to the composer as they
            // are.
            var topResult    = await RecognizeCropAsync(image, topRect,    profile, ct);
            var bottomResult = await RecognizeCropAsync(image, bottomRect, profile, ct);

            var composed = PageNumberRegionComposer.Compose(topResult, bottomResult, imageW, imageH, bandHeight);

            return new PageNumberRegionOcrResult(composed, imageW, imageH, bandHeight);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Any non-cancellation failure, including one from the composer, yields null rather
            // than a failed result.
            return null;
        }
        finally
        {
            image?.Dispose();
        }
    }

    // -------------------------------------------------------
    // INTERNAL HELPERS
    // -------------------------------------------------------

    private async Task<OcrResult?> RecognizeCropAsync(
        Image image,
        Rectangle rect,
        OcrProfile profile,
        CancellationToken ct)
    {
        // Clones before cropping so the shared source image stays intact for the next crop. Each
        // crop is encoded as PNG whatever the source format was. Null means the clone, encode or
        // engine call threw; cancellation is rethrown.
        try
        {
            using var crop = image.Clone(ctx => ctx.Crop(rect));
            using var stream = new MemoryStream();
            await crop.SaveAsync(stream, PngFormat.Instance, ct);
            return await _ocrEngine.RecognizeAsync(stream.ToArray(), profile, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Mutates the image in place. Any value other than 90, 180 or 270, including 0, leaves it
    /// unchanged.
    /// </summary>
    private static void ApplyRotation(Image image, int rotation)
    {
        switch (rotation)
        {
            case 90:  image.Mutate(x => x.Rotate(RotateMode.Rotate90));  break;
            case 180: image.Mutate(x => x.Rotate(RotateMode.Rotate180)); break;
            case 270: image.Mutate(x => x.Rotate(RotateMode.Rotate270)); break;
        }
    }

    /// <summary>
    /// Pages are processed one at a time, so results line up index for index with pages. Progress
    /// is reported 1-based before each page, for example (3, 10, …) before the third of ten.
    /// Cancellation is checked between pages. An engine failure is recorded as a failed entry, but
    /// an exception thrown by RecognizePageAsync ends the batch.
    /// </summary>
    public async Task<IReadOnlyList<OcrResult>> RecognizeBatchAsync(IReadOnlyList<Page> pages, OcrProfile profile, string? projectCode = null, string? documentCode = null, IProgress<(int, int, string)>? progress = null, CancellationToken ct = default)
    {
        var results = new List<OcrResult>();
        for (int i = 0; i < pages.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report((i + 1, pages.Count, $"OCR page {i + 1}/{pages.Count}..."));
            var res = await RecognizePageAsync(pages[i], profile, projectCode, documentCode, ct);
            results.Add(res);
        }
        return results;
    }

    /// <summary>
    /// Returns null when the document, batch or project is missing, when no candidate file exists,
    /// or when anything throws. That includes cancellation and malformed JSON.
    /// </summary>
    public async Task<OcrResult?> GetPageOcrResultAsync(Page page, CancellationToken ct = default)
    {
        try
        {
            var docEntity = await _documentRepository.GetByIdAsync(page.DocumentId, ct);
            if (docEntity == null) return null;
            var batchEntity = await _batchRepository.GetByIdAsync(docEntity.BatchId, ct);
            if (batchEntity == null) return null;
            var projectEntity = await _projectRepository.GetByIdAsync(batchEntity.ProjectId, ct);
            if (projectEntity == null) return null;

            var ocrFolder = _storageService.GetOcrPath(projectEntity.StoragePath, batchEntity.Code);
            var ocrFilePath = Path.Combine(ocrFolder, $"{page.Id}.json");

            if (!File.Exists(ocrFilePath))
            {
                // The second candidate name in the same folder is the id formatted with the D
                // specifier.
                var altOcrFilePath = Path.Combine(ocrFolder, $"{page.Id:D}.json");
                if (File.Exists(altOcrFilePath))
                {
                    ocrFilePath = altOcrFilePath;
                }
                else
                {
                    // Dự phòng cuối cùng: Tìm thư mục ocr cùng cấp với thư mục document nguồn của tệp gốc của trang
                    var fallbackPath = page.ProcessedFilePath ?? page.OriginalFilePath;
                    if (!string.IsNullOrEmpty(fallbackPath))
                    {
                        // Goes up two levels from the page image. For root/batch/doc/page.png,
                        // this searches root/batch/ocr for either id form.
                        var fileFolder = Path.GetDirectoryName(Path.GetDirectoryName(fallbackPath));
                        if (!string.IsNullOrEmpty(fileFolder))
                        {
                            var altFallbackOcr1 = Path.Combine(fileFolder, "ocr", $"{page.Id}.json");
                            var altFallbackOcr2 = Path.Combine(fileFolder, "ocr", $"{page.Id:D}.json");
                            if (File.Exists(altFallbackOcr1))
                            {
                                ocrFilePath = altFallbackOcr1;
                            }
                            else if (File.Exists(altFallbackOcr2))
                            {
                                ocrFilePath = altFallbackOcr2;
                            }
                        }
                    }
                }
            }

            // If every candidate is missing, ocrFilePath still points at the first path, this
            // check fails, and the method returns null.
            if (File.Exists(ocrFilePath))
            {
                var json = await File.ReadAllTextAsync(ocrFilePath, ct);
                // Default serializer options on both write and read keep property names consistent
                // between the two.
                return System.Text.Json.JsonSerializer.Deserialize<OcrResult>(json);
            }
        }
        catch (Exception)
        {
        }
        return null;
    }

    /// <summary>
    /// Writes the given result as the page's JSON, reindexes non-blank text and marks the stored
    /// page Completed, without touching its confidence or QC status. It returns before writing
    /// anything if the document, batch or project is missing. Unlike RecognizePageAsync, file and
    /// indexing exceptions propagate to the caller.
    /// </summary>
    public async Task SavePageOcrResultAsync(Page page, OcrResult result, string projectCode, string documentCode, CancellationToken ct = default)
    {
        var docEntity = await _documentRepository.GetByIdAsync(page.DocumentId, ct);
        if (docEntity == null) return;
        var batchEntity = await _batchRepository.GetByIdAsync(docEntity.BatchId, ct);
        if (batchEntity == null) return;
        var projectEntity = await _projectRepository.GetByIdAsync(batchEntity.ProjectId, ct);
        if (projectEntity == null) return;

        var ocrFolder = _storageService.GetOcrPath(projectEntity.StoragePath, batchEntity.Code);
        Directory.CreateDirectory(ocrFolder);
        // Uses the same file name as RecognizePageAsync, so it overwrites the engine's output for
        // that page.
        var ocrFilePath = Path.Combine(ocrFolder, $"{page.Id}.json");

        var json = System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(ocrFilePath, json, ct);

        // Cập nhật chỉ mục tìm kiếm
        if (!string.IsNullOrWhiteSpace(result.FullText))
        {
            await _searchService.IndexPageAsync(page.Id, page.DocumentId, projectCode, documentCode, page.PageNumber, result.FullText, ct);
        }

        // Cập nhật trạng thái trang
        var pageEntity = await _pageRepository.GetByIdAsync(page.Id, ct);
        if (pageEntity != null)
        {
            // Only the stored entity is changed; the OcrStatus of the page argument is left as it
            // was.
            pageEntity.OcrStatus = OcrStatus.Completed;
            await _pageRepository.UpdateAsync(pageEntity, ct);
        }
    }
}
