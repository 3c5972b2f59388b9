using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.License;
using RenreLin.Ocr.Abstractions;
using RenreLin.Worker;

namespace RenreLin.ViewModels;

public partial class DocumentsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// A null document resets every inspector field. Collections are replaced rather than cleared,
    /// as the comment below explains.
    /// </summary>
    private async Task LoadDocumentDetailsAsync(Document? doc)
    {
        if (doc == null)
        {
            // Replace collections with new instances instead of Clear()
            // so the binding engine properly re-syncs when new data is assigned.
            SelectedDocumentPages = new ObservableCollection<Page>();
            SelectedDocumentMetadata = new ObservableCollection<DocumentMetadataValue>();
            DocumentVersions = new ObservableCollection<DocumentVersion>();
            SelectedVersion = null;
            SelectedVersionFiles = new ObservableCollection<DocumentVersionFile>();
            HasVersions = false;
            DocumentAuditLogs = new ObservableCollection<RenreLin.Domain.Entities.ActivityLog>();
            HasAuditLogs = false;
            SelectedPageOcrText = string.Empty;
            SelectedPageImageSource = null;
            SelectedPage = null;
            DocumentTags = string.Empty;
            DocumentNotes = string.Empty;
            DocumentRepoStatus = default;
            return;
        }

        try
        {
            // Load Pages
            var pages = await _pageRepository.GetByDocumentIdAsync(doc.Id);
            // Pages are shown in PageNumber order no matter what order the repository returns them
            // in.
            SelectedDocumentPages = new ObservableCollection<Page>(pages.OrderBy(p => p.PageNumber));

            // Load Metadata (Document Fields)
            var metadata = await _metadataValueRepository.GetByDocumentIdAsync(doc.Id);
            
            // 1. Tìm template tương ứng với Document Type
            var templateFields = new List<MetadataFieldDefinition>();
            if (!string.IsNullOrEmpty(doc.DocumentType))
            {
                // A template matches on either DocumentType or Name, and the first match wins.
                var template = await _context.MetadataTemplates
                                             .Include(t => t.Fields)
                                             .FirstOrDefaultAsync(t => t.DocumentType == doc.DocumentType || t.Name == doc.DocumentType);
                if (template != null && template.Fields.Count > 0)
                {
                    templateFields = template.Fields.OrderBy(f => f.SortOrder).ToList();
                }
            }

            // With no template, or an empty one, every field definition is used instead,
            // deduplicated by label ignoring case (lowest SortOrder kept) and capped at 15.
            if (templateFields.Count == 0)
            {
                var allFields = await _context.MetadataFieldDefinitions
                                              .OrderBy(f => f.SortOrder)
                                              .ToListAsync();
                templateFields = allFields
                                  .GroupBy(f => f.Label, StringComparer.OrdinalIgnoreCase)
                                  .Select(g => g.First())
                                  .Take(15)
                                  .ToList();
            }

            // 2. Tạo dictionary để map giá trị theo label
            var metadataByFieldId = metadata
                .Where(m => !string.IsNullOrWhiteSpace(m.FieldDefinition?.Label))
                .GroupBy(m => m.FieldDefinition.Label, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);

            // Bổ sung thêm mapping theo FieldDefinitionId
            var metadataById = metadata
                .Where(m => m.FieldDefinitionId != Guid.Empty)
                .GroupBy(m => m.FieldDefinitionId)
                .ToDictionary(g => g.Key, g => g.Last());

            // 3. Xây dựng danh sách metadata cho giao diện UI binding
            var finalMetadataForUI = new List<DocumentMetadataValue>();
            // Records which stored values were placed on a template field, so the leftover pass
            // below adds each one only once.
            var usedMetadataIds = new HashSet<Guid>();

            // Lookup tries FieldDefinitionId first, then label; when a key has several values, the
            // last one wins.
            foreach (var f in templateFields)
            {
                // Tìm giá trị nếu đã có
                DocumentMetadataValue? existingVal = null;
                if (metadataById.TryGetValue(f.Id, out var valById))
                {
                    existingVal = valById;
                }
                else if (metadataByFieldId.TryGetValue(f.Label, out var valByLabel))
                {
                    existingVal = valByLabel;
                }

                if (existingVal != null)
                {
                    // The stored value is re-pointed at the template field, which overwrites its
                    // FieldDefinitionId on the loaded entity.
                    existingVal.FieldDefinition = f; // Gắn kết field definition để UI biết cách hiển thị loại dropdown / text
                    existingVal.FieldDefinitionId = f.Id;
                    finalMetadataForUI.Add(existingVal);
                    usedMetadataIds.Add(existingVal.Id);
                }
                else
                {
                    // Tạo một instance ảo (in-memory only) để binding UI, tránh ghi rác vào CSDL khi không gõ
                    finalMetadataForUI.Add(new DocumentMetadataValue
                    {
                        Id = Guid.NewGuid(),
                        DocumentId = doc.Id,
                        FieldDefinitionId = f.Id,
                        FieldDefinition = f,
                        Value = string.Empty
                    });
                }
            }

            // Bổ sung các giá trị metadata cũ không khớp trường nào trong template hiện tại
            foreach (var m in metadata.Where(m => !usedMetadataIds.Contains(m.Id)))
            {
                // Leftover values are appended after all template fields, in repository order.
                finalMetadataForUI.Add(m);
            }

            SelectedDocumentMetadata = new ObservableCollection<DocumentMetadataValue>(finalMetadataForUI);

            // Load Versions
            var versions = await _context.DocumentVersions
                                      .Where(v => v.DocumentId == doc.Id && !v.IsDeleted)
                                      .OrderByDescending(v => v.VersionNumber)
                                      .ToListAsync();

            // Lazy Version Creation: Nếu tài liệu chưa có phiên bản nào (legacy import hoặc OCR treo), tự tạo bản nháp V1
            if (versions.Count == 0)
            {
                // Only ReviewRequired and Indexed trigger auto-publish. If publishing throws,
                // versions stays empty and HasVersions becomes false.
                if (doc.RepositoryStatus == RepositoryStatus.ReviewRequired || doc.RepositoryStatus == RepositoryStatus.Indexed)
                {
                    try
                    {
                        await _repositoryService.PublishDocumentAsync(doc.Id, LocalizationService.Instance["Dv.S029"], "Hệ thống");
                        
                        // Tải lại danh sách phiên bản
                        versions = await _context.DocumentVersions
                                          .Where(v => v.DocumentId == doc.Id && !v.IsDeleted)
                                          .OrderByDescending(v => v.VersionNumber)
                                          .ToListAsync();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Versions are ordered newest first, so with no IsCurrent version the default is the
            // highest VersionNumber.
            DocumentVersions = new ObservableCollection<DocumentVersion>(versions);

            // Select default version (Current or first)
            SelectedVersion = DocumentVersions.FirstOrDefault(v => v.IsCurrent) ?? DocumentVersions.FirstOrDefault();
            HasVersions = versions.Count > 0;

            // Load Audit Logs từ ActivityLog (Database) thay vì CSV
            var logs = await _context.ActivityLogs
                                     .Where(l => l.EntityId == doc.Id)
                                     .OrderByDescending(l => l.CreatedAt)
                                     .ToListAsync();
            // Logs are matched only by EntityId and shown newest first.
            DocumentAuditLogs = new ObservableCollection<RenreLin.Domain.Entities.ActivityLog>(logs);
            HasAuditLogs = logs.Count > 0;

            // Cập nhật Dossier Info Labels
            DocumentTags = doc.Tags ?? string.Empty;
            DocumentNotes = doc.Notes ?? string.Empty;
            DocumentRepoStatus = doc.RepositoryStatus;

            // Select first page and load its OCR text and image
            SelectedPage = SelectedDocumentPages.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // An error only sets StatusText; fields assigned before the failure keep their new
            // values.
            StatusText = LocalizationService.Instance.Format("DvI.T011", ex.Message);
        }
    }

    private async Task LoadVersionFilesAsync(DocumentVersion? ver)
    {
        if (ver == null)
        {
            SelectedVersionFiles = new ObservableCollection<DocumentVersionFile>();
            SelectedPdfPath = null;
            return;
        }

        try
        {
            // Original images are excluded, and Metadata files sort after all others, then by file
            // name.
            var files = await _context.DocumentVersionFiles
                                      .Where(f => f.DocumentVersionId == ver.Id && !f.IsDeleted && f.FileType != "OriginalImage")
                                      .OrderBy(f => f.FileType == "Metadata" ? 1 : 0) // Sort Metadata files at the bottom
                                      .ThenBy(f => f.FileName)
                                      .ToListAsync();

            SelectedVersionFiles = new ObservableCollection<DocumentVersionFile>(files);

            // Auto-select and cache PDF path for the Viewer if available
            var pdfFile = files.FirstOrDefault(f => f.FileType == "PDF");
            if (pdfFile != null)
            {
                var basePath = await _settingsService.GetDefaultStoragePathAsync();
                // FilePath is relative to the default storage root; a missing file leaves the path
                // null.
                var fullPath = Path.Combine(basePath, pdfFile.FilePath);
                SelectedPdfPath = File.Exists(fullPath) ? fullPath : null;
            }
            else
            {
                SelectedPdfPath = null;
            }
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("DvI.T012", ex.Message);
            SelectedPdfPath = null;
        }
    }

    private async Task LoadPageDetailsAsync(Page? page)
    {
        // Editing mode is cleared even when page is null.
        IsOcrEditingMode = false; // Disable editing mode when switching pages
        
        if (page == null)
        {
            SelectedPageOcrText = string.Empty;
            SelectedPageImageSource = null;
            SelectedPageOcrConfidence = null;
            return;
        }

        // Reset so the previous page's confidence does not stay on screen if this page has none.
        SelectedPageOcrConfidence = null;

        // Load OCR text
        try
        {
            string? ocrText = null;
            
            // 1. Fetch PageOcrResult JSON from storage using the unified interface
            var pageOcrResult = await _ocrService.GetPageOcrResultAsync(page);
            
            if (pageOcrResult != null && !string.IsNullOrWhiteSpace(pageOcrResult.FullText))
            {
                ocrText = pageOcrResult.FullText;
                // Lấy Average Confidence nếu có
                if (!SelectedPageOcrConfidence.HasValue && pageOcrResult.MeanConfidence > 0)
                {
                    SelectedPageOcrConfidence = pageOcrResult.MeanConfidence;
                }

                // FTS re-indexing: if the document was OCR'd by a background worker,
                // its OCR text may not be indexed into FTS5 yet. Sync it now.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var existingText = await _searchService.GetPageOcrTextAsync(page.Id).ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(existingText) && SelectedDocument != null)
                        {
                            await _searchService.IndexPageAsync(page.Id, page.DocumentId, SelectedDocument.ProjectCode, SelectedDocument.DocumentCode, page.PageNumber, ocrText!).ConfigureAwait(false);
                        }
                    }
                    catch { /* Ignore gracefully */ }
                });
            }
            else
            {
                // 2. Fallback to FTS5 Index if JSON is missing
                var sameAssetText = await _searchService.GetPageOcrTextAsync(page.Id);
                
                ocrText = sameAssetText;
            }

            // An empty or whitespace result shows a localized placeholder instead.
            SelectedPageOcrText = !string.IsNullOrWhiteSpace(ocrText)
                ? ocrText
                : LocalizationService.Instance["Dv.S026"];
        }
        catch (Exception)
        {
            // Any OCR load error shows a localized message; loading the image preview below still
            // goes ahead.
            SelectedPageOcrText = LocalizationService.Instance["Dv.S042"];
        }

        // Load OCR Confidence from the page entity
        if (page.OcrConfidence != null)
        {
            SelectedPageOcrConfidence = page.OcrConfidence;
        }

        // Load image preview
        var imgPath = page.ProcessedFilePath ?? page.OriginalFilePath;
        // If the processed image file is missing, the original path is used instead.
        if (!File.Exists(imgPath)) imgPath = page.OriginalFilePath; // Fallback

        if (!string.IsNullOrEmpty(imgPath) && File.Exists(imgPath))
        {
            try
            {
                // Đọc ảnh trên background thread và buffer vào RAM để đóng khóa file ngay lập tức
                SelectedPageImageSource = await Task.Run(() =>
                {
                    byte[] bytes;
                    // FileShare.ReadWrite allows opening a file another process is writing. The
                    // bytes are copied so the handle closes before decoding.
                    using (var stream = new System.IO.FileStream(imgPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    {
                        bytes = new byte[stream.Length];
                        stream.ReadExactly(bytes, 0, bytes.Length);
                    }

                    var memoryStream = new System.IO.MemoryStream(bytes);
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.StreamSource = memoryStream;
                    // Width is capped at 1400 pixels during decode; height scales in proportion.
                    bitmap.DecodePixelWidth = 1400; // Tối ưu hóa hiển thị để mượt mà, nhẹ RAM
                    // OnLoad decodes immediately so the stream is no longer needed; freezing is
                    // required to hand the bitmap from the worker thread to the UI.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    bitmap.EndInit();
                    bitmap.Freeze(); // Đóng băng trên background thread để dùng an toàn cho UI thread
                    return bitmap;
                });
                
                // Each new page starts at its stored rotation and at 1.0 zoom.
                PreviewRotation = page.Rotation;
                PreviewZoomLevel = 1.0;
            }
            catch (Exception)
            {
                SelectedPageImageSource = null;
            }
        }
        else
        {
            SelectedPageImageSource = null;
        }
    }
    // ─── Image Preview Controls ──────────────────────────────────────────────
    [RelayCommand]
    private void RotatePreviewClockwise()
    {
        PreviewRotation = (PreviewRotation + 90) % 360;
    }

    [RelayCommand]
    private void ZoomInPreview()
    {
        // Zoom changes in 0.2 steps, kept roughly between 0.4 and 3.0.
        if (PreviewZoomLevel < 3.0)
            PreviewZoomLevel += 0.2;
    }

    [RelayCommand]
    private void ZoomOutPreview()
    {
        if (PreviewZoomLevel > 0.4)
            PreviewZoomLevel -= 0.2;
    }

    [RelayCommand]
    private void ResetZoomPreview()
    {
        PreviewZoomLevel = 1.0;
        PreviewRotation = SelectedPage?.Rotation ?? 0;
    }

    [RelayCommand]
    private async Task OcrCurrentPageAsync()
    {
        // Prevents a second run starting while one is in progress.
        if (IsOcrRunning) return;

        // Nâng cấp bảo mật thương mại: Chặn OCR và hiển thị chỉ dẫn kích hoạt Pro
        if (!_licenseManager.IsFeatureAllowed("OcrBasic") && !_licenseManager.IsFeatureAllowed("OcrPaddle"))
        {
            // Either of the two OCR features is enough to continue.
            MessageBox.Show(_licenseManager.GetFeatureLockReason("OcrBasic"), LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Falls back to the first page when none is selected.
        var page = SelectedPage ?? SelectedDocumentPages.FirstOrDefault();
        if (page == null)
        {
            MessageBox.Show(LocalizationService.Instance["Dv.S072"], LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (SelectedDocument == null)
        {
            MessageBox.Show(LocalizationService.Instance["Dv.S071"], LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        IsOcrRunning = true;
        StatusText = LocalizationService.Instance.Format("DvI.T013", page.PageNumber);

        try
        {
            // Fixed profile: Vietnamese and English, confidence threshold 80, preprocessing on.
            var profile = new OcrProfile
            {
                Languages = "vie+eng",
                ConfidenceThreshold = 80,
                EnablePreprocessing = true
            };

            var projectCode = SelectedDocument.ProjectCode;
            var documentCode = SelectedDocument.DocumentCode;

            var result = await _ocrService.RecognizePageAsync(page, profile, projectCode, documentCode);

            if (result.Success)
            {
                SelectedPageOcrText = string.IsNullOrWhiteSpace(result.FullText)
                    ? LocalizationService.Instance["Dv.S001"]
                    : result.FullText;
                // Marked Completed even when no text was found.
                page.OcrStatus = OcrStatus.Completed; // Successfully OCR'd with 0 errors (may contain 0 words)
                
                // Cập nhật phần trăm tin cậy lên lưới danh sách trang ảnh
                SelectedPageOcrConfidence = page.OcrConfidence;

                // Cập nhật trạng thái OCR của tài liệu cha
                var parentDoc = await _context.Documents
                                              .Include(d => d.Pages)
                                              .FirstOrDefaultAsync(d => d.Id == SelectedDocument.Id);
                if (parentDoc != null)
                {
                    // The document becomes Completed only once every page is; otherwise it stays
                    // Processing.
                    var allPagesCompleted = parentDoc.Pages.All(p => p.OcrStatus == OcrStatus.Completed);
                    if (allPagesCompleted)
                    {
                        parentDoc.OcrStatus = OcrStatus.Completed;
                        SelectedDocument.OcrStatus = OcrStatus.Completed; // Sync UI binding object
                    }
                    else
                    {
                        parentDoc.OcrStatus = OcrStatus.Processing;
                        SelectedDocument.OcrStatus = OcrStatus.Processing;
                    }
                    await _documentRepository.UpdateAsync(parentDoc);
                }

                StatusText = LocalizationService.Instance.Format("DvI.T014", page.PageNumber, result.Duration.TotalSeconds, result.MeanConfidence);

                // Cập nhật KPI: Đếm tức thời số tài liệu đã hoàn thành OCR
                var completedCount = await _context.Documents.CountAsync(d => d.OcrStatus == OcrStatus.Completed);
                // This counts completed documents across the whole database, not just the current
                // filter or page.
                KpiOcrCompletedCount = completedCount;
            }
            else
            {
                SelectedPageOcrText = LocalizationService.Instance.Format("DvI.T015", result.ErrorMessage);
                // On failure only the page status changes; the document's status is left as it
                // was.
                page.OcrStatus = OcrStatus.Failed;
                StatusText = LocalizationService.Instance.Format("DvI.T016", page.PageNumber, result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            SelectedPageOcrText = LocalizationService.Instance.Format("DvI.T017", ex.Message);
            StatusText = LocalizationService.Instance.Format("DvI.T018", ex.Message);
        }
        finally
        {
            // Cleared in finally so the re-entry guard resets after errors too.
            IsOcrRunning = false;
        }
    }
}
