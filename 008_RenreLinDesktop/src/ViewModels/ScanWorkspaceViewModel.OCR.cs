/*
 * Extracts metadata for the selected document and page of a scan workspace. It gathers OCR text,
 * then picks or detects a template, then has MetadataService fill field values, and finally
 * reloads, validates and overlays those values on the page image. OCR results are shared between
 * methods through a per-page cache (TryGetFromOcrCache/AddToOcrCache). When a page has no cached
 * result, it is recognised through _ocrService, but only if the license allows OcrBasic or
 * OcrPaddle. Learning a template runs the spatial engine on the thread pool and sends UI updates
 * back through the WPF Dispatcher. Field badges and selection highlights both write into the same
 * MetadataVisualBadges collection, each placed by scaling OCR pixel coordinates to the canvas
 * size.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.License;
using RenreLin.Ocr.Abstractions;
using RenreLin.Ocr.Tesseract;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel
{
    // ═════════════════════════════════════════════════════════════
    // Metadata extraction (XÁC ĐỊNH LOẠI TRƯỚC, SAU ĐÓ MỚI ĐỌC)
    // ═════════════════════════════════════════════════════════════

    [RelayCommand]
    private async Task AutoExtractMetadataAsync(MetadataTemplate? specificTemplate = null)
    {
        // Both are needed: the project and document Codes go to OCR, and the document is the
        // extraction target.
        if (SelectedDocument == null || SelectedProject == null)
        {
            StatusText = global::RenreLin.Application.Services.LocalizationService.Instance["ocrproc.S002"];
            return;
        }

        StatusText = global::RenreLin.Application.Services.LocalizationService.Instance["ocrproc.S018"];

        try
        {
            // Lấy toàn bộ text OCR của tài liệu (ưu tiên cache, nếu chưa có thì lấy text đã lưu của trang)
            var node = Documents.FirstOrDefault(n => n.Document.Id == SelectedDocument.Id);
            // If no loaded node matches the selected document's Id, the method returns and leaves
            // the progress status text in place.
            if (node == null) return;

            var fullTextBuilder = new System.Text.StringBuilder();
            foreach (var page in node.Pages)
            {
                // Cached text wins. A cache hit with blank FullText falls through to the stored
                // text from the search service, so each page adds at most one block of text. Pages
                // with neither source add nothing.
                if (TryGetFromOcrCache(page.Id, out var ocrCached))
                {
                    if (!string.IsNullOrWhiteSpace(ocrCached?.FullText))
                    {
                        fullTextBuilder.AppendLine(ocrCached.FullText);
                        continue;
                    }
                }

                var pageText = await _searchService.GetPageOcrTextAsync(page.Id);
                if (!string.IsNullOrEmpty(pageText))
                {
                    fullTextBuilder.AppendLine(pageText);
                }
            }

            // The first page's path supplies only the file name passed to extraction. With no
            // pages it is an empty string, and Path.GetFileName then yields an empty name.
            string originalFilename = node.Pages.FirstOrDefault()?.OriginalFilePath ?? "";

            // A new DI scope per run resolves MetadataService for this extraction only. The using
            // declaration disposes the scope when the method exits.
            using var scope = _scopeFactory.CreateScope();
            var metadataService = scope.ServiceProvider.GetRequiredService<MetadataService>();

            // For the selected page only the cache is consulted here. The stored search text used
            // in the loop above is not used as the page's OCR result.
            var selectedOcr = SelectedPage != null && TryGetFromOcrCache(SelectedPage.Id, out var cached)
                ? cached
                : null;

            // Recognition runs on demand only when the selected page has no cached result and
            // either OCR feature is licensed. Otherwise extraction goes ahead with selectedOcr
            // null.
            if (selectedOcr == null && SelectedPage?.Page != null)
            {
                if (_licenseManager.IsFeatureAllowed("OcrBasic")
                    || _licenseManager.IsFeatureAllowed("OcrPaddle"))
                {
                    var profile = GetOcrProfileForSelectedScanProfile();
                    // The page is captured before the await, so the result is cached and its
                    // status set on the page that was recognised, even if the selection changes
                    // meanwhile.
                    var ocrTargetPage = SelectedPage;
                    var ocrRes = await _ocrService.RecognizePageAsync(
                        ocrTargetPage.Page, profile, SelectedProject.Code, SelectedDocument.Code);

                    if (ocrRes.Success)
                    {
                        AddToOcrCache(ocrTargetPage.Id, ocrRes);
                        selectedOcr = ocrRes;
                        ocrTargetPage.OcrStatus = OcrStatus.Completed;
                        // Display properties change only if the recognised page is still selected
                        // after the await.
                        if (SelectedPage?.Id == ocrTargetPage.Id)
                        {
                            ApplyOcrResultForDisplay(ocrRes);
                            SelectedPageOcrConfidence = ocrRes.MeanConfidence;
                            SelectedPageOcrDuration = $"{ocrRes.Duration.TotalSeconds:F1}s";
                            SelectedPageOcrStatusText = global::RenreLin.Application.Services.LocalizationService.Instance["ocrproc.S004"];
                        }
                    }
                    else
                    {
                        // A failed run adds nothing to the cache, and selectedOcr stays null, so
                        // extraction uses only the document text.
                        ocrTargetPage.OcrStatus = OcrStatus.Failed;
                    }
                }
            }

            // The selected page's text is placed first. For example, selected text "A" and
            // document text "A\nB\n" give "A", a newline, then "A\nB\n", so the selected page can
            // appear twice.
            string completedOcrText = selectedOcr?.FullText ?? "";
            string fullTextForLlm = !string.IsNullOrWhiteSpace(completedOcrText)
                ? completedOcrText + Environment.NewLine + fullTextBuilder.ToString()
                : fullTextBuilder.ToString();

            // 1. Tự đoán Template theo loại tài liệu nhận diện từ text OCR
            MetadataTemplate? effectiveTemplate;
            if (specificTemplate != null)
            {
                effectiveTemplate = specificTemplate;
            }
            else
            {
                // Detection reads only the selected page's OCR text, not the whole document, and
                // yields null when that text is blank.
                string? pageDetectedType = !string.IsNullOrWhiteSpace(selectedOcr?.FullText)
                    ? MetadataService.DetectDocumentTypeFromText(selectedOcr.FullText)
                    : null;

                if (pageDetectedType != null)
                {
                    // No switch happens when the current template already has the detected
                    // DocumentType (case-insensitive). A matching template the user already chose
                    // is kept.
                    if (SelectedMetadataTemplate == null ||
                        !SelectedMetadataTemplate.DocumentType.Equals(pageDetectedType, StringComparison.OrdinalIgnoreCase))
                    {
                        // Matches on DocumentType or Name. If nothing matches, the current
                        // template and the document's type stay as they are.
                        var matchingTemplate = MetadataTemplates.FirstOrDefault(t =>
                            t.DocumentType.Equals(pageDetectedType, StringComparison.OrdinalIgnoreCase) ||
                            t.Name.Equals(pageDetectedType, StringComparison.OrdinalIgnoreCase));

                        if (matchingTemplate != null)
                        {
                            // The flag is true only during the assignment and is reset in finally,
                            // even if the setter throws. This marks the change as coming from
                            // detection.
                            _isSynchronizingTemplate = true;
                            try
                            {
                                SelectedMetadataTemplate = matchingTemplate;
                            }
                            finally
                            {
                                _isSynchronizingTemplate = false;
                            }

                            // The document type changes in memory only when a template was found.
                            // The save call is not awaited, so extraction goes on without waiting
                            // for it.
                            SelectedDocument.DocumentType = pageDetectedType;

                            // Update trên background không chặn UI
                            UpdateDocumentTypeInDbAsync(SelectedDocument);
                        }
                    }
                }
                // Whether or not a switch happened, the effective template is whatever is selected
                // now, which may be null.
                effectiveTemplate = SelectedMetadataTemplate;
            }

            // Barcodes are passed as an empty list. The image path prefers the processed file over
            // the original, and missing page dimensions are sent as 0.
            var extractionOutcome = await metadataService.AutoExtractMetadataDetailedAsync(
                SelectedDocument,
                new List<global::RenreLin.Barcode.BarcodeResult>(), // Bỏ qua mã vạch
                fullTextForLlm,
                Path.GetFileName(originalFilename),
                selectedOcr,
                SelectedPage?.Page?.ProcessedFilePath ?? SelectedPage?.Page?.OriginalFilePath,
                null,
                SelectedPage?.Page?.Width ?? 0,
                SelectedPage?.Page?.Height ?? 0,
                preferredTemplate: effectiveTemplate);

            // The fallback case is checked first, whatever the engine id. Two specific engine ids
            // show seconds with one decimal (2.46 s shows as 2.5s). Any other engine shows whole
            // milliseconds.
            if (extractionOutcome.IsFallback)
            {
                ExtractionEngineBadgeText = global::RenreLin.Application.Services.LocalizationService.Instance.Format("ocrpI.T005", extractionOutcome.EngineDisplayName, extractionOutcome.Duration.TotalMilliseconds);
                ExtractionEngineBadgeAppearance = "Caution";
            }
            else if (extractionOutcome.EngineId == "gemini-flash")
            {
                ExtractionEngineBadgeText = $"✨ {extractionOutcome.EngineDisplayName} ({extractionOutcome.Duration.TotalSeconds:F1}s)";
                ExtractionEngineBadgeAppearance = "Accent";
            }
            else if (extractionOutcome.EngineId == "server-llm")
            {
                ExtractionEngineBadgeText = $"🦙 {extractionOutcome.EngineDisplayName} ({extractionOutcome.Duration.TotalSeconds:F1}s)";
                ExtractionEngineBadgeAppearance = "Secondary";
            }
            else
            {
                ExtractionEngineBadgeText = $"⚡ {extractionOutcome.EngineDisplayName} ({extractionOutcome.Duration.TotalMilliseconds:N0}ms)";
                ExtractionEngineBadgeAppearance = "Secondary";
            }

            // Tooltip giải trình chi tiết
            var tooltipBuilder = new System.Text.StringBuilder();
            // The tooltip lists engine, tier, duration and field count, then the fallback reason
            // if any, then each warning as a "- " line. TrimEnd drops the newline left by the last
            // AppendLine.
            tooltipBuilder.AppendLine(global::RenreLin.Application.Services.LocalizationService.Instance.Format("ocrpI.T006", extractionOutcome.EngineDisplayName, extractionOutcome.EngineId));
            tooltipBuilder.AppendLine(global::RenreLin.Application.Services.LocalizationService.Instance.Format("ocrpI.T007", extractionOutcome.EngineTier));
            tooltipBuilder.AppendLine(global::RenreLin.Application.Services.LocalizationService.Instance.Format("ocrpI.T008", extractionOutcome.Duration.TotalMilliseconds));
            tooltipBuilder.AppendLine(global::RenreLin.Application.Services.LocalizationService.Instance.Format("ocrpI.T009", extractionOutcome.FieldCount));
            if (extractionOutcome.IsFallback)
            {
                tooltipBuilder.AppendLine(global::RenreLin.Application.Services.LocalizationService.Instance["ocrp.Y01"]);
                tooltipBuilder.AppendLine(global::RenreLin.Application.Services.LocalizationService.Instance.Format("ocrpI.T010", extractionOutcome.FallbackReason));
            }
            if (extractionOutcome.Warnings.Count > 0)
            {
                tooltipBuilder.AppendLine(global::RenreLin.Application.Services.LocalizationService.Instance["ocrproc.S003"]);
                foreach (var warning in extractionOutcome.Warnings)
                {
                    tooltipBuilder.AppendLine($"- {warning}");
                }
            }
            ExtractionEngineBadgeTooltip = tooltipBuilder.ToString().TrimEnd();
            // Set only on the success path. An exception leaves the previous badge text and
            // tooltip untouched.
            HasExtractionOutcome = true;

            // Nạp metadata của tài liệu vào ViewModel
            await LoadMetadataForDocumentAsync(SelectedDocument, effectiveTemplate);
            // Fields are reloaded from the document first, so validation and the badges work on
            // the newly extracted values.
            ValidateMetadata();

            // Render xuất hiện khung tô sáng trực quan (số thứ tự tuần tự + highlight) vào ảnh gốc
            UpdateMetadataVisualBadges();

            // A run that fills no fields still succeeds, but reports a separate message instead of
            // a count.
            if (extractionOutcome.FieldCount > 0)
            {
                StatusText = global::RenreLin.Application.Services.LocalizationService.Instance.Format("ocrpI.T011", extractionOutcome.FieldCount, extractionOutcome.EngineDisplayName, extractionOutcome.Duration.TotalMilliseconds);
            }
            else
            {
                StatusText = global::RenreLin.Application.Services.LocalizationService.Instance["ocrproc.S007"];
            }
        }
        catch (Exception ex)
        {
            // Covers failures from OCR, extraction and reload alike; only the exception message
            // reaches the user.
            StatusText = global::RenreLin.Application.Services.LocalizationService.Instance.Format("ocrpI.T012", ex.Message);
        }
    }

    /// <summary>
    /// Command that builds a new template from the selected page's OCR layout and saves it under
    /// the selected project. Checks run in this order: the Customization feature, then the
    /// selection, then OCR availability (cache first, else licensed recognition). The page id and
    /// document are captured up front, so later steps work on the page that started the run.
    /// </summary>
    [RelayCommand]
    private async Task LearnTemplateFromCurrentPageAsync()
    {
        if (!EnsureFeatureAllowed("Customization"))
        {
            MessageBox.Show(StatusText, global::RenreLin.Application.Services.LocalizationService.Instance["SetV.S058"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (SelectedPage == null || SelectedDocument == null || SelectedProject == null)
        {
            StatusText = global::RenreLin.Application.Services.LocalizationService.Instance["ocrproc.S012"];
            return;
        }

        var targetPageId = SelectedPage.Id;
        var targetDoc = SelectedDocument;

        StatusText = global::RenreLin.Application.Services.LocalizationService.Instance["ocrproc.S017"];

        try
        {
            OcrResult? pageOcr = null;
            // A cache hit counts only with a non-null result; otherwise the page is recognised
            // below.
            if (TryGetFromOcrCache(targetPageId, out var cachedOcr) && cachedOcr != null)
            {
                pageOcr = cachedOcr;
            }
            else
            {
                // Rào license — LearnTemplateFromCurrentPage cần RecognizePageAsync
                if (!_licenseManager.IsFeatureAllowed("OcrBasic")
                    && !_licenseManager.IsFeatureAllowed("OcrPaddle"))
                {
                    // Reached only when neither OCR feature is allowed. The OcrBasic lock reason
                    // appears both in the status bar and in a warning box.
                    StatusText = _licenseManager.GetFeatureLockReason("OcrBasic");
                    MessageBox.Show(StatusText, global::RenreLin.Application.Services.LocalizationService.Instance["ocrproc.S005"], MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                StatusText = global::RenreLin.Application.Services.LocalizationService.Instance["ocrproc.S016"];
                var profile = GetOcrProfileForSelectedScanProfile();
                var ocrRes = await _ocrService.RecognizePageAsync(
                    SelectedPage.Page, profile, SelectedProject.Code, targetDoc.Code);

                if (ocrRes.Success)
                {
                    // Successful OCR is cached under the captured page id, so later badge and
                    // highlight calls reuse it.
                    AddToOcrCache(targetPageId, ocrRes);
                    pageOcr = ocrRes;
                    SelectedPage.OcrStatus = OcrStatus.Completed;
                    ApplyOcrResultForDisplay(ocrRes);
                }
                else
                {
                    StatusText = global::RenreLin.Application.Services.LocalizationService.Instance["ocrproc.S009"];
                    return;
                }
            }

            // A result counts as empty only when it has no blocks and also no text. Either one
            // alone is enough to continue.
            if (pageOcr == null || (pageOcr.Blocks.Count == 0 && string.IsNullOrWhiteSpace(pageOcr.FullText)))
            {
                StatusText = global::RenreLin.Application.Services.LocalizationService.Instance["ocrproc.S006"];
                return;
            }

            using var scope = _scopeFactory.CreateScope();
            // The engine and service come from a scope that is disposed when the method exits.
            var spatialEngine = scope.ServiceProvider.GetRequiredService<global::RenreLin.Application.Extraction.Engines.SpatialAnchorExtractionEngine>();
            var metadataService = scope.ServiceProvider.GetRequiredService<MetadataService>();

            // 1. Phân loại tài liệu từ text OCR
            string? detectedType = !string.IsNullOrWhiteSpace(pageOcr.FullText)
                ? MetadataService.DetectDocumentTypeFromText(pageOcr.FullText)
                : null;

            // Type fallback order: the detected type, then the document's current DocumentType,
            // then a fixed literal.
            string docType = !string.IsNullOrWhiteSpace(detectedType)
                ? detectedType
                : (!string.IsNullOrWhiteSpace(targetDoc.DocumentType) ? targetDoc.DocumentType : "TaiLieu");

            // The name combines the type, the page number (1 when no page is selected) and the
            // current local time.
            string templateName = global::RenreLin.Application.Services.LocalizationService.Instance.Format("ocrpI.T013", docType, SelectedPage?.PageNumber ?? 1, DateTime.Now);

            // Missing page dimensions are passed to the engine as 0.
            int width = SelectedPage.Page?.Width ?? 0;
            int height = SelectedPage.Page?.Height ?? 0;

            // Chạy phân tích & học mẫu trên luồng nền ThreadPool
            var generatedTemplate = await Task.Run(() => spatialEngine.LearnTemplateFromExtractedData(
                pageOcr, docType, templateName, width, height)).ConfigureAwait(false);
            // After ConfigureAwait(false) this code may run on a thread-pool thread. The template
            // is tagged with the selected project's Id before saving.
            generatedTemplate.ProjectId = SelectedProject.Id;

            var savedTemplate = await metadataService.AddTemplateAsync(generatedTemplate).ConfigureAwait(false);

            // UI work goes back through the Dispatcher, because the earlier awaits may have
            // resumed off the UI thread.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // If another page is now selected, the template is still saved, but the view is
                // not refreshed.
                if (SelectedPage?.Id != targetPageId)
                {
                    StatusText = global::RenreLin.Application.Services.LocalizationService.Instance["ocrVw.S023"];
                    return;
                }

                // Change notification makes bindings re-read the template list. The overlay is
                // cleared because its badges belong to the previous field set.
                OnPropertyChanged(nameof(MetadataTemplates));
                // The comparison is exact and case-sensitive. IsSpecialDocument turns off the
                // required-field checks in ValidateMetadata.
                IsSpecialDocument = docType == "BiaNganHop" || docType == "PhieuMucLuc";
                MetadataVisualBadges.Clear();
                IsMetadataVisualOverlayVisible = false;

                _isSynchronizingTemplate = true;
                try
                {
                    // Selects the saved template by Id, falling back to the first template, or
                    // null when the list is empty.
                    SelectedMetadataTemplate = MetadataTemplates.FirstOrDefault(t => t.Id == savedTemplate.Id)
                        ?? MetadataTemplates.FirstOrDefault();
                }
                finally
                {
                    _isSynchronizingTemplate = false;
                }

                // Fields are reloaded with no template passed, so the reload relies on the
                // selection made just above.
                await LoadMetadataForDocumentAsync(SelectedDocument, null);
                AutoExtractMetadataCommand.NotifyCanExecuteChanged();
                ValidateMetadata();

                StatusText = string.Format(global::RenreLin.Application.Services.LocalizationService.Instance["ocrproc.V06"], savedTemplate.DocumentType);
                MessageBox.Show(
                    string.Format(global::RenreLin.Application.Services.LocalizationService.Instance["ocrproc.V08"], savedTemplate.DocumentType),
                    global::RenreLin.Application.Services.LocalizationService.Instance["ocrproc.V07"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            });
        }
        catch (Exception ex)
        {
            // Failures in OCR, learning, saving or the UI refresh end here as a status message.
            StatusText = global::RenreLin.Application.Services.LocalizationService.Instance.Format("ocrpI.T015", ex.Message);
        }
    }

    /// <summary>
    /// Tính toán bounding box từng giá trị metadata và tạo MetadataVisualBadge (số thứ tự nổi bật,
    /// overlay trực diện chữ lên ảnh gốc). Nếu trang chưa có OCR trong cache, nạp kết quả OCR nền
    /// và tô sáng ngay khi hoàn tất.
    /// </summary>
    public void UpdateMetadataVisualBadges()
    {
        // With no page or no fields, the badges are cleared, but the fields' DisplayIndex and
        // HasVisualBox stay as they are. RenderVisualBadges(null) is different and resets them.
        if (SelectedPage == null || MetadataFields.Count == 0)
        {
            MetadataVisualBadges.Clear();
            return;
        }

        // There are three paths. A cached result renders at once. Visible OCR text or a Completed
        // status starts a background load whose task is discarded. Anything else renders with no
        // OCR, which clears all badges and markers.
        if (TryGetFromOcrCache(SelectedPage.Id, out var currentOcr) && currentOcr != null)
        {
            RenderVisualBadges(currentOcr);
        }
        else if (!string.IsNullOrWhiteSpace(OcrResultText) || SelectedPage.OcrStatus == OcrStatus.Completed)
        {
            // OCR chưa nằm trong cache nhưng đã có text thì tiến hành load và tô sáng nền
            _ = LoadOcrAndRefreshBadgesAsync(SelectedPage);
        }
        else
        {
            RenderVisualBadges(null);
        }
    }

    /// <summary>
    /// Nạp kết quả OCR của trang ở nền và refresh highlight metadata khi hoàn tất.
    /// </summary>
    private async Task LoadOcrAndRefreshBadgesAsync(PageViewModel targetPage)
    {
        // The load may finish off the UI thread. Caching happens there, while display and badge
        // changes go through the Dispatcher.
        try
        {
            var ocr = await _ocrService.GetPageOcrResultAsync(targetPage.Page).ConfigureAwait(false);
            if (ocr != null)
            {
                AddToOcrCache(targetPage.Id, ocr);
                
                // If there is no Application or Dispatcher, the UI update is skipped, but the
                // result stays cached.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher != null)
                {
                    await dispatcher.InvokeAsync(() =>
                    {
                        // Chỉ refresh nếu trang đang chọn vẫn là trang mục tiêu
                        if (SelectedPage?.Id == targetPage.Id)
                        {
                            ApplyOcrResultForDisplay(ocr);
                            RenderVisualBadges(ocr);
                        }
                    });
                }
            }
            else
            {
                // A null result renders with no OCR, which clears the badges and resets every
                // field's markers.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher != null)
                {
                    await dispatcher.InvokeAsync(() => RenderVisualBadges(null));
                }
            }
        }
        catch (Exception)
        {
            // Background refresh failures are swallowed to avoid crashing scan UI
        }
    }

    /// <summary>
    /// Rebuilds field badges from one OCR result. Each field with a non-blank value gets a box when
    /// MetadataService.FindBoundingBox locates that value. A missing page, no fields, no OCR or an
    /// OCR result without blocks clears everything and resets every field.
    /// </summary>
    private void RenderVisualBadges(OcrResult? currentOcr)
    {
        if (SelectedPage == null || MetadataFields.Count == 0 || currentOcr == null || currentOcr.Blocks.Count == 0)
        {
            MetadataVisualBadges.Clear();
            foreach (var field in MetadataFields)
            {
                field.DisplayIndex = 0;
                field.HasVisualBox = false;
            }
            return;
        }

        // Xác định kích thước gốc của ảnh trang
        double originalRasterWidth = SelectedPage.Page.Width > 0
            ? SelectedPage.Page.Width
            : (PreviewImageSource as System.Windows.Media.Imaging.BitmapSource)?.PixelWidth ?? PreviewImageSource?.Width ?? 1000.0;

        // Reference size for scaling, width above and height here, is chosen in this order: the
        // page's stored size, then the bitmap's pixel size, then the image source's size, then
        // 1000×1414. For example, a page with Width 0 and a 2480-pixel-wide bitmap uses 2480.
        double originalRasterHeight = SelectedPage.Page.Height > 0
            ? SelectedPage.Page.Height
            : (PreviewImageSource as System.Windows.Media.Imaging.BitmapSource)?.PixelHeight ?? PreviewImageSource?.Height ?? 1414.0;

        var newBadges = new List<MetadataVisualBadge>();
        // Numbers are consecutive among located fields only. Fields that are empty, found, not
        // found, found get 0, 1, 0, 2.
        int nextBadgeIndex = 1;

        foreach (var field in MetadataFields)
        {
            if (string.IsNullOrWhiteSpace(field.Value))
            {
                field.DisplayIndex = 0;
                field.HasVisualBox = false;
                continue;
            }

            var boxInfo = MetadataService.FindBoundingBox(currentOcr, field.Value);
            if (boxInfo.HasValue)
            {
                var (bx, by, bw, bh) = boxInfo.Value;

                var badge = new MetadataVisualBadge
                {
                    Index = nextBadgeIndex,
                    FieldId = field.Definition.Id,
                    FieldName = field.Definition.Name,
                    Label = field.Definition.Label,
                    Value = field.Value,
                    ImageX = bx,
                    ImageY = by,
                    ImageWidth = bw,
                    ImageHeight = bh
                };

                // Canvas coordinates come from the current display size.
                // RefreshVisualBadgesPlacement recomputes them for existing badges.
                badge.UpdateCanvasPlacement(CanvasDisplayWidth, CanvasDisplayHeight, originalRasterWidth, originalRasterHeight);
                newBadges.Add(badge);

                field.DisplayIndex = nextBadgeIndex;
                field.HasVisualBox = true;
                nextBadgeIndex++;
            }
            else
            {
                field.DisplayIndex = 0;
                field.HasVisualBox = false;
            }
        }

        // The collection is assigned in one step as a new instance instead of being filled item by
        // item.
        MetadataVisualBadges = new ObservableCollection<MetadataVisualBadge>(newBadges);
    }

    /// <summary>
    /// Repositions existing badges, field or selection, for the current canvas size, using the same
    /// reference-size order. Nothing is matched against OCR again.
    /// </summary>
    public void RefreshVisualBadgesPlacement()
    {
        if (MetadataVisualBadges.Count == 0 || SelectedPage == null) return;

        double originalRasterWidth = SelectedPage.Page.Width > 0
            ? SelectedPage.Page.Width
            : (PreviewImageSource as System.Windows.Media.Imaging.BitmapSource)?.PixelWidth ?? PreviewImageSource?.Width ?? 1000.0;

        double originalRasterHeight = SelectedPage.Page.Height > 0
            ? SelectedPage.Page.Height
            : (PreviewImageSource as System.Windows.Media.Imaging.BitmapSource)?.PixelHeight ?? PreviewImageSource?.Height ?? 1414.0;

        foreach (var badge in MetadataVisualBadges)
        {
            badge.UpdateCanvasPlacement(CanvasDisplayWidth, CanvasDisplayHeight, originalRasterWidth, originalRasterHeight);
        }
    }

    /// <summary>
    /// Tìm vị trí chính xác của chuỗi substring đang được bôi đen trên TextBox OCR Result và hiển thị highlight
    /// nền sáng trên khung hình ảnh gốc của PdfViewer.
    /// </summary>
    public void HighlightSelectedOcrTextOnImage(string? selectedText)
    {
        // The selection is trimmed. Fewer than two characters, or no selected page, is treated as
        // clearing the highlight.
        string? normalizedSelection = selectedText?.Trim();
        if (string.IsNullOrWhiteSpace(normalizedSelection) || normalizedSelection.Length < 2 || SelectedPage == null)
        {
            // On clearing, the overlay is hidden and the badges removed only when no field has a
            // visual box.
            if (IsMetadataVisualOverlayVisible)
            {
                bool hasActiveMetadataPins = MetadataFields.Any(f => f.HasVisualBox);
                if (!hasActiveMetadataPins)
                {
                    MetadataVisualBadges.Clear();
                    IsMetadataVisualOverlayVisible = false;
                }
            }
            return;
        }

        // Prefers _lastOcrResult and falls back to the cache when that is null or has no blocks.
        var currentOcr = _lastOcrResult;
        if (currentOcr == null || currentOcr.Blocks.Count == 0)
        {
            if (TryGetFromOcrCache(SelectedPage.Id, out var cached))
            {
                currentOcr = cached;
            }
        }

        // Without usable OCR the method returns and leaves the current overlay as it is.
        if (currentOcr == null || currentOcr.Blocks.Count == 0) return;

        double originalRasterWidth = SelectedPage.Page.Width > 0
            ? SelectedPage.Page.Width
            : (PreviewImageSource as System.Windows.Media.Imaging.BitmapSource)?.PixelWidth ?? PreviewImageSource?.Width ?? 1000.0;

        double originalRasterHeight = SelectedPage.Page.Height > 0
            ? SelectedPage.Page.Height
            : (PreviewImageSource as System.Windows.Media.Imaging.BitmapSource)?.PixelHeight ?? PreviewImageSource?.Height ?? 1414.0;

        var matchedBoxes = new List<(int x, int y, int width, int height, string text)>();

        // 1. Truy vấn box trực tiếp từ OCR theo đoạn text được chọn
        var fieldBox = MetadataService.FindBoundingBox(currentOcr, normalizedSelection);
        // The box FindBoundingBox finds for the whole selection goes first when it has positive
        // size, so it becomes the target reported in the status.
        if (fieldBox.HasValue && fieldBox.Value.Width > 0 && fieldBox.Value.Height > 0)
        {
            matchedBoxes.Add((fieldBox.Value.X, fieldBox.Value.Y, fieldBox.Value.Width, fieldBox.Value.Height, normalizedSelection));
        }

        foreach (var block in currentOcr.Blocks)
        {
            foreach (var line in block.Lines)
            {
                if (line.Words != null && line.Words.Count > 0)
                {
                    foreach (var word in line.Words)
                    {
                        // Words with blank text or a zero or negative size cannot be drawn and are
                        // skipped.
                        if (string.IsNullOrWhiteSpace(word.Text) || word.Width <= 0 || word.Height <= 0) continue;

                        // Khớp word đơn
                        string cleanWordText = word.Text.Trim(' ', ',', '.', ';', ':', '(', ')', '[', ']', '"', '\'');
                        // Punctuation is trimmed from word edges. An exact case-insensitive match
                        // always counts, and a substring match counts only for selections of three
                        // or more characters. For example, "ab" matches only the word "ab", while
                        // "abc" also matches "xabcx".
                        if (cleanWordText.Equals(normalizedSelection, StringComparison.OrdinalIgnoreCase) ||
                            (normalizedSelection.Length >= 3 && cleanWordText.Contains(normalizedSelection, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Skips near-duplicates within 8 px on both axes. An existing box at
                            // (100,200) blocks a word at (105,196) but not one at (110,200).
                            if (!matchedBoxes.Any(m => Math.Abs(m.x - word.X) <= 8 && Math.Abs(m.y - word.Y) <= 8))
                            {
                                matchedBoxes.Add((word.X, word.Y, word.Width, word.Height, word.Text));
                            }
                        }
                    }
                }

                // Fallback khớp cụm từ theo tọa độ dòng nếu chưa khớp được vị trí nào
                if (matchedBoxes.Count == 0 && !string.IsNullOrWhiteSpace(line.Text) &&
                    line.Text.Contains(normalizedSelection, StringComparison.OrdinalIgnoreCase))
                {
                    // Used only while nothing has matched yet. Once a line box is added, later
                    // lines are never used, but later words still are.
                    if (line.Width > 0 && line.Height > 0)
                    {
                        matchedBoxes.Add((line.X, line.Y, line.Width, line.Height, normalizedSelection));
                    }
                }
            }
        }

        // No match leaves the current overlay unchanged.
        if (matchedBoxes.Count == 0) return;

        // Vẽ các điểm tô sáng trực tiếp trên ảnh gốc
        var highlightBadges = new List<MetadataVisualBadge>();
        int highlightIdx = 1;

        // Hiển thị tối đa 10 vị trí đầu tiên
        foreach (var b in matchedBoxes.Take(10))
        {
            // Labels longer than 28 characters are cut to their first 28 plus an ellipsis. Small
            // boxes grow to at least 16×14 px, so 10×9 becomes 16×14. An empty FieldId and a fixed
            // FieldName mark these badges as selection highlights.
            var badge = new MetadataVisualBadge
            {
                Index = highlightIdx++,
                FieldId = Guid.Empty,
                FieldName = "OcrSelection",
                Label = b.text.Length > 28 ? b.text.Substring(0, 28) + "…" : b.text,
                Value = b.text,
                ImageX = b.x,
                ImageY = b.y,
                ImageWidth = Math.Max(16, b.width),
                ImageHeight = Math.Max(14, b.height)
            };
            badge.UpdateCanvasPlacement(CanvasDisplayWidth, CanvasDisplayHeight, originalRasterWidth, originalRasterHeight);
            highlightBadges.Add(badge);
        }

        // Replaces any field badges; the overlay is shown even if it was hidden.
        MetadataVisualBadges = new ObservableCollection<MetadataVisualBadge>(highlightBadges);
        IsMetadataVisualOverlayVisible = true;

        // The count includes every match, even beyond the ten drawn, and the coordinates are those
        // of the first match.
        var target = matchedBoxes[0];
        StatusText = $"Đối chiếu OCR: Đang tô sáng \"{normalizedSelection}\" ({matchedBoxes.Count} vị trí — X:{target.x}, Y:{target.y}, {target.width}×{target.height} px) trên ảnh gốc.";
    }

    /// <summary>
    /// Rebuilds the error state for every field on each call: the required check, then the regex,
    /// then the number range. One field can add several messages to ValidationErrors, but its
    /// ErrorMessage keeps only the last one.
    /// </summary>
    [RelayCommand]
    private void ValidateMetadata()
    {
        // With no document nothing is reset, so the previous errors remain.
        if (SelectedDocument == null) return;

        ValidationErrors.Clear();
        HasValidationErrors = false;

        foreach (var field in MetadataFields)
        {
            // Each field's errors are reset first, so values fixed since the last run lose old
            // messages. A missing required value ends that field's checks, and the required check
            // is skipped for special documents.
            field.HasError = false;
            field.ErrorMessage = string.Empty;

            // Kiểm tra bắt buộc (Bỏ qua validate nội dung các trang Bìa hòm và Mục lục)
            if (!IsSpecialDocument && field.Definition.IsRequired && string.IsNullOrWhiteSpace(field.Value))
            {
                field.HasError = true;
                field.ErrorMessage = string.Format(global::RenreLin.Application.Services.LocalizationService.Instance["Processing.FieldRequired"], field.Definition.Label);
                ValidationErrors.Add(field.ErrorMessage);
                continue;
            }

            // A blank optional value skips every other check.
            if (string.IsNullOrWhiteSpace(field.Value)) continue;

            // Validate Regular Expression
            if (!string.IsNullOrEmpty(field.Definition.RegexValidation))
            {
                // An invalid pattern throws and is ignored, so it never marks an error. IsMatch
                // succeeds when any part of the value matches, unless the pattern is anchored.
                try
                {
                    if (!System.Text.RegularExpressions.Regex.IsMatch(field.Value, field.Definition.RegexValidation))
                    {
                        field.HasError = true;
                        field.ErrorMessage = string.Format(global::RenreLin.Application.Services.LocalizationService.Instance["Processing.FieldRegexInvalid"], field.Definition.Label);
                        ValidationErrors.Add(field.ErrorMessage);
                    }
                }
                catch
                {
                    // Ignore invalid regex definition
                }
            }

            // Ngày đọc được (kể cả dd/MM/yyyy) là hợp lệ; kiểm tra số chỉ còn cho trường Number
            if (field.Definition.DataType == MetadataFieldType.Date && (DateTime.TryParse(field.Value, out _) || DateTime.TryParseExact(field.Value, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))) continue;
            // Validate Range số/ ngày tháng
            if (field.Definition.DataType == MetadataFieldType.Number || field.Definition.DataType == MetadataFieldType.Date)
            {
                // Uses the current culture. Date fields that fail both date parses arrive here
                // too, so a date value "abc" gets the must-be-number error.
                if (double.TryParse(field.Value, out double numVal))
                {
                    // Both the min and the max error can fire for one value only when MinValue is
                    // greater than MaxValue.
                    if (field.Definition.MinValue.HasValue && numVal < field.Definition.MinValue.Value)
                    {
                        field.HasError = true;
                        field.ErrorMessage = string.Format(global::RenreLin.Application.Services.LocalizationService.Instance["Processing.FieldMinVal"], field.Definition.Label, field.Definition.MinValue.Value);
                        ValidationErrors.Add(field.ErrorMessage);
                    }
                    if (field.Definition.MaxValue.HasValue && numVal > field.Definition.MaxValue.Value)
                    {
                        field.HasError = true;
                        field.ErrorMessage = string.Format(global::RenreLin.Application.Services.LocalizationService.Instance["Processing.FieldMaxVal"], field.Definition.Label, field.Definition.MaxValue.Value);
                        ValidationErrors.Add(field.ErrorMessage);
                    }
                }
                else
                {
                    field.HasError = true;
                    field.ErrorMessage = string.Format(global::RenreLin.Application.Services.LocalizationService.Instance["Processing.FieldMustBeNumber"], field.Definition.Label);
                    ValidationErrors.Add(field.ErrorMessage);
                }
            }
        }

        // The summary is derived from ValidationErrors, so its change is raised manually after the
        // rebuild.
        HasValidationErrors = ValidationErrors.Count > 0;
        OnPropertyChanged(nameof(ValidationErrorsSummary));
        StatusText = HasValidationErrors
            ? string.Format(global::RenreLin.Application.Services.LocalizationService.Instance["Processing.ValidationDetectedErrors"], ValidationErrors.Count)
            : global::RenreLin.Application.Services.LocalizationService.Instance["Processing.DataValid"];
    }
}
