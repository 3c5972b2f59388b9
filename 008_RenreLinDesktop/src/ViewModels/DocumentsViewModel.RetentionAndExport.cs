/*
 * Evaluates document retention, builds a filtered Excel census of the repository, sends the
 * selected documents' PDFs to the export service for Word conversion, and opens a selected
 * document's folder or file with the Windows shell. The Excel export reads documents, versions,
 * files, signatures, metadata values and archival records through `_context` untracked, then turns
 * them into KPI lines, dynamic metadata columns, one row per document and a summary row. File
 * opening and the Word export both go through `TryResolveDocumentFilePath`, which loads the
 * configured storage root once into `_documentStorageRoot` and reuses it until a caller asks for a
 * reload.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Persistence;
using RenreLin.Signing.Abstractions;

namespace RenreLin.ViewModels;

public partial class DocumentsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Second tier when choosing a file to open externally: files whose name or path ends in one of
    /// these extensions, compared case-insensitively so ".PDF" and ".pdf" both match.
    /// </summary>
    private static readonly HashSet<string> SafeExternalDocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf",
        ".docx",
        ".doc",
        ".xlsx",
        ".xls",
        ".json",
        ".tif",
        ".tiff",
        ".png",
        ".jpg",
        ".jpeg"
    };

    /// <summary>
    /// Third tier of the same file choice; every entry except ".bmp" is already in the set above,
    /// so this tier only picks up bitmap files the earlier tiers skipped.
    /// </summary>
    private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".tif",
        ".tiff",
        ".png",
        ".jpg",
        ".jpeg",
        ".bmp"
    };

    /// <summary>
    /// Key and label pair whose properties start as empty strings rather than null.
    /// </summary>
    public class QuickFilterItem
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
    }

    // Thời hạn bảo quản theo hồ sơ lưu trữ (ArchivalMetadata) của tài liệu
    private static RetentionEvaluation EvaluateRetention(ArchivalMetadata? archival)
    {
        // The flag only selects the label language; the row state classes ("transferred",
        // "expired", "warning") are fixed strings that the Excel KPI counts compare against.
        var isEn = LocalizationService.Instance.IsEnglish;
        // No archival record, or a limited duration with no year count, gives no state class, no
        // expiry date and a dash label, so such documents fall into none of the retention KPI
        // counts.
        if (archival == null || (archival.StorageDuration == StorageDurationType.Limited && archival.RetentionYears == null))
            return new RetentionEvaluation(string.Empty, null, "—");
        // Permanent storage is the only case with class "transferred" and a null expiry, which is
        // the pair the permanent KPI counts.
        if (archival.StorageDuration == StorageDurationType.Permanent)
            return new RetentionEvaluation("transferred", null, isEn ? "Permanent" : "Vĩnh viễn");

        // The expiry is the document date plus the retention years, for example a date in year Y
        // with 10 years expires on the same day and month in year Y+10.
        var expiry = archival.DocDate.AddYears(archival.RetentionYears!.Value);
        // An expiry at or before the current UTC time is "expired"; any later expiry, however
        // distant, is "warning" with an "Until" label.
        return expiry <= DateTime.UtcNow
            ? new RetentionEvaluation("expired", expiry, isEn ? $"Expired {expiry:dd/MM/yyyy}" : $"Hết hạn {expiry:dd/MM/yyyy}")
            : new RetentionEvaluation("warning", expiry, isEn ? $"Until {expiry:dd/MM/yyyy}" : $"Đến {expiry:dd/MM/yyyy}");
    }

    /// <summary>
    /// The toolkit generates an `ExportRepositoryExcelCommand` from this method.
    /// </summary>
    [RelayCommand]
    private async Task ExportRepositoryExcelAsync()
    {
        // The suggested file name carries the local date and time down to the minute.
        var saveDialog = new SaveFileDialog
        {
            Filter = "Excel 2007+ (*.xlsx)|*.xlsx",
            FileName = $"BaoCaoChiTietHeThong_{DateTime.Now:ddMMyyyy_HHmm}.xlsx"
        };

        // Cancelling the dialog returns before any database query runs.
        if (saveDialog.ShowDialog() != true)
            return;

        // Lấy dữ liệu độc lập với ý nghĩa khớp chính xác bộ lọc UI
        var filteredDataToExport = await BuildRepositoryDocumentsQueryAsync();

        // Materialising the ids lets the following queries filter with `Contains`, which EF Core
        // turns into an SQL IN list.
        var docIds = await filteredDataToExport.Select(d => d.Id).ToListAsync();

        // Documents are reloaded with their pages, untracked, so the export never changes entities
        // the view model is tracking.
        var exportDocExtra = await _context.Documents.AsNoTracking().Include(d => d.Pages).Where(d => docIds.Contains(d.Id)).ToListAsync();

        // The empty checks skip three database round trips when the filter matches nothing;
        // `new()` then gives an empty list.
        var versions = docIds.Any() ? await _context.DocumentVersions.AsNoTracking().Include(v => v.Files).Where(v => docIds.Contains(v.DocumentId)).ToListAsync() : new();
        var metadataVals = docIds.Any() ? await _context.DocumentMetadataValues.AsNoTracking().Include(m => m.FieldDefinition).Where(m => docIds.Contains(m.DocumentId)).ToListAsync() : new();
        var archivals = docIds.Any() ? await _context.ArchivalMetadatas.AsNoTracking().Where(a => docIds.Contains(a.DocumentId)).ToListAsync() : new();
        var versionFileIds = versions.SelectMany(ver => ver.Files).Select(f => f.Id).ToList();
        // A file counts as signed when at least one signature record points at it; duplicates in
        // this list do not affect `IsSigned`.
        var signedFileIds = await _context.SignatureRecords.AsNoTracking().Where(s => versionFileIds.Contains(s.DocumentVersionFileId)).Select(s => s.DocumentVersionFileId).ToListAsync();
        // A document is signed when any file of any of its versions, current or older, is in the
        // signed list.
        bool IsSigned(Document d) => versions.Any(ver => ver.DocumentId == d.Id && ver.Files.Any(f => signedFileIds.Contains(f.Id)));

        var allDefs = await _context.MetadataFieldDefinitions
            .AsNoTracking()
            .Where(d => !d.IsDeleted)
            .OrderBy(d => d.SortOrder)
            .ToListAsync();
            
        // Keeps one definition per name, the first after the sort by `SortOrder`, so definitions
        // that share a name share a column; row values are matched by name for the same reason.
        var defsForColumns = allDefs
            .ToList()
            .GroupBy(d => d.Name)
            .Select(g => g.First())
            .OrderBy(d => d.SortOrder) 
            .ToList();

        // Ánh xạ Đối tượng (Entity) sang Hiển thị (ViewModel) để tái sử dụng EvaluateRetention
        var exportedVms = exportDocExtra.Select(d => new DocumentViewModelItem(d) { RetentionEvaluation = EvaluateRetention(archivals.FirstOrDefault(a => a.DocumentId == d.Id)) }).ToList();

        var isEn = LocalizationService.Instance.IsEnglish;
        var reportTitle = isEn ? "COMPREHENSIVE DOCUMENT CENSUS" : "BÁO CÁO CHI TIẾT HOÀN THIỆN HỆ THỐNG";
        var projectInfo = SelectedProjectFilter?.Code ?? string.Empty;
        var periodInfo = isEn ? "Period: Full" : "Khoảng thống kê: Toàn bộ";

        // Khởi tạo bộ KPI
        var totalDocs = exportDocExtra.Count;
        // Page totals come from each document's stored `PageCount`, not from the loaded `Pages`
        // collection.
        var totalPages = exportDocExtra.Sum(d => d.PageCount);
        var totalVersions = versions.Count;

        var stagingC = exportDocExtra.Count(d => d.RepositoryStatus == RepositoryStatus.Draft);
        var ocrC = exportDocExtra.Count(d => d.OcrStatus == OcrStatus.Processing);
        var signedC = exportDocExtra.Count(d => IsSigned(d));
        var unsignedC = exportDocExtra.Count(d => !IsSigned(d));

        // Every limited retention not yet expired is "warning", so this counts all of them, not
        // only those close to expiry.
        var expiringSoon = exportedVms.Count(d => d.RetentionEvaluation.RowStateClass == "warning" && d.RetentionEvaluation.ExpiryDate != null);
        var expired = exportedVms.Count(d => d.RetentionEvaluation.RowStateClass == "expired" && d.RetentionEvaluation.ExpiryDate != null);
        var permanent = exportedVms.Count(d => d.RetentionEvaluation.ExpiryDate == null && d.RetentionEvaluation.RowStateClass == "transferred");

        // Only the first three KPIs use the value slot; the others put their label and counts
        // together in the label text with an empty value.
        var kpis = new List<(string Label, string Value)>
        {
            (isEn ? "Documents" : "Tài liệu", $"{totalDocs:#,##0}"),
            (isEn ? "Pages" : "Trang", $"{totalPages:#,##0}"),
            (isEn ? "Versions" : "Phiên bản", $"{totalVersions:#,##0}"),
            ($"{(isEn ? "In Workspace" : "Đang ở Xử lý")}: {stagingC:#,##0} | {(isEn ? $"Scanning" : "Đang xử lý")}: {ocrC:#,##0}", ""),
            ($"{(isEn ? "Signed" : "Đã ký")}: {signedC:#,##0} | {(isEn ? "Unsigned" : "Chưa ký")}: {unsignedC:#,##0}", ""),
            ($"{(isEn ? "Expiring soon" : "Sắp hết hạn")}: {expiringSoon:#,##0} | {(isEn ? "Expired" : "Hết hạn")}: {expired:#,##0}", ""),
            ($"{(isEn ? "Permanent" : "Vĩnh viễn")}: {permanent:#,##0}", "")
        };

        // Khởi tạo bộ Headers Động theo Cấu hình
        var headers = new List<string> { isEn ? "No." : "STT", isEn ? "Doc Code" : "Mã Tài Liệu" };
        // One column per deduplicated metadata field, between the document code and the seven
        // fixed trailing columns.
        foreach (var def in defsForColumns) headers.Add(def.Label);
        headers.AddRange(new[] { isEn ? "Versions" : "Phiên bản", isEn ? "Pages" : "Số trang", isEn ? "Status" : "Trạng thái", isEn ? "Signed" : "Ký số", isEn ? "Stream / Video" : "Luồng / Video", isEn ? "Retention" : "Thời hạn & Lưu trữ", isEn ? "Updated At" : "Thời gian cập nhật" });

        var rows = new List<IReadOnlyList<string>>();
        var isOnlyOneDoc = exportedVms.Count == 1;
        // Row numbers start at 1; after the loop `index` is one past the last row number.
        var index = 1;

        foreach (var vmItem in exportedVms)
        {
            var v = vmItem.Document;
            
            // Counts every version of the document, not only its current one.
            var numVersions = versions.Count(ver => ver.DocumentId == v.Id);
            var signType = IsSigned(v)
                ? (isEn ? "Signed" : "Đã ký")
                : (isEn ? "Unsigned" : "Chưa ký");

            var securityLevel = archivals.FirstOrDefault(a => a.DocumentId == v.Id)?.SecurityLevel;
            // A document with no archival record or no security level shows the "Normal" text.
            var confStr = securityLevel == null
                 ? (isEn ? "Normal" : "Bình thường")
                 : LocalizationService.Instance.GetEnumText(securityLevel.Value);

            var sStatus = LocalizationService.Instance.GetEnumText(v.RepositoryStatus);

            // Cột hiện hành gán dữ liệu Metadata Custom động
            var rowData = new List<string> { index.ToString(), v.Code ?? "" };

            foreach (var def in defsForColumns)
            {
                // Takes the first value whose field name matches the column; a document without
                // that field gets an empty cell.
                var valMeta = metadataVals.FirstOrDefault(m => m.FieldDefinition.Name == def.Name && m.DocumentId == v.Id);
                rowData.Add(valMeta?.Value ?? "");
            }

            // These seven cells follow the order of the seven trailing headers added above.
            rowData.AddRange(new[] {
                numVersions.ToString(),
                v.PageCount.ToString(),
                sStatus ?? "",
                signType,
                confStr,
                vmItem.RetentionEvaluation.StatusLabel,
                (v.UpdatedAt ?? v.CreatedAt).ToLocalTime().ToString("dd/MM/yyyy HH:mm")
            });

            rows.Add(rowData);
            index++;
        }

        // An empty export gets an empty summary row instead of a padded one.
        var summaryRow = new List<string>();
        if (rows.Any())
        {
            // Writes the value of `index` after the loop, for example 4 when three documents were
            // exported.
            summaryRow.Add(index.ToString());
            summaryRow.Add("");

            // Pads every metadata column so that the next cell lands on the first trailing column;
            // with two metadata fields there are 11 headers and this adds columns 2 and 3.
            for (var i = 2; i < headers.Count - 7; i++)
            {
                summaryRow.Add("");
            }

            // The summary keeps the trailing column order: versions, pages, a "Summary" label
            // under the status column, the signed and unsigned ratios, the expiring ratio, and an
            // empty last cell.
            summaryRow.Add(versions.Count.ToString());
            summaryRow.Add(exportDocExtra.Sum(d => d.PageCount).ToString());
            summaryRow.Add(isEn ? "Summary" : "Tổng hợp");
            summaryRow.Add($"{signedC}/{totalDocs}");
            summaryRow.Add($"{unsignedC}/{totalDocs}");
            summaryRow.Add($"{expiringSoon}/{totalDocs}");
            summaryRow.Add("");
        }

        // The workbook is written on the thread pool so the UI thread stays responsive while the
        // file is built.
        await Task.Run(() => ExcelExportHelper.CreateDetailedReportXlsx(
            saveDialog.FileName,
            reportTitle,
            projectInfo,
            periodInfo,
            kpis,
            headers,
            rows,
            summaryRow,
            isEn ? "Repository" : "KhoTaiLieu",
            -1,
            new double[] { 6, 18, 40, 20, 28, 16, 10, 18, 10, 16, 14, 14, 20 },
            new[] { 2, 3, 4 },
            new[] { 8 },
            new[] { 0, 8 }
        ));

        // Shown only after the helper call returns, with the chosen file path in the message.
        MessageBox.Show(LocalizationService.Instance.Format("DOCUMENTS.MSG.EXPORT_EXCEL_SUCCESS", saveDialog.FileName), LocalizationService.Instance["DOCUMENTS.MSG.EXPORT_EXCEL_SUCCESS_TITLE"], MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task ExportSelectedToWordAsync()
    {
        // Uses the checked rows of the loaded list, not the single selected document.
        var selectedDocIds = Documents
            .Where(d => d.IsSelected)
            .Select(d => d.Document.Id)
            .ToList();
        // The empty check skips the query when nothing is checked.
        var selectedVersions = selectedDocIds.Any() ? await _context.DocumentVersions.AsNoTracking().Include(v => v.Files).Where(v => selectedDocIds.Contains(v.DocumentId)).ToListAsync() : new();
        var selectedPdfFiles = selectedDocIds
            .Select(id => selectedVersions.Where(v => v.DocumentId == id).OrderByDescending(v => v.IsCurrent).ThenByDescending(v => v.VersionNumber).SelectMany(v => v.Files).FirstOrDefault(f => !f.IsDeleted && f.FileType == "PDF"))
            .Where(file => file != null && !string.IsNullOrWhiteSpace(file!.FilePath))
            .Select(file => TryResolveDocumentFilePath(file!, out var path) ? path : null)
            .Where(path => path != null)
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Stops with an information box when none of the checked documents has a PDF on disk.
        if (selectedPdfFiles.Count == 0)
        {
            MessageBox.Show(LocalizationService.Instance["DOCUMENTS.MSG.NO_SELECTED_HAS_PDF"], LocalizationService.Instance["GENERAL.INFORMATION"], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Output goes to the configured storage path, or to an "Exports" folder under the data
            // root when there is no settings service or the setting is blank.
            var outputFolder = _settingsService != null
                ? await _settingsService.GetDefaultStoragePathAsync()
                : System.IO.Path.Combine(RenreLin.Shared.AppPaths.DataRoot, "Exports");
            if (string.IsNullOrWhiteSpace(outputFolder))
            {
                outputFolder = System.IO.Path.Combine(RenreLin.Shared.AppPaths.DataRoot, "Exports");
            }

            // A missing export service throws into the catch below, so the user sees an error box
            // instead of a crash.
            var exportService = _exportService
                                ?? throw new InvalidOperationException(LocalizationService.Instance["DOCUMENTS.MSG.EXPORT_SERVICE_NOT_AVAILABLE"]);

            // The current Windows user name is passed as the auditor.
            var result = await exportService.ExportToWordAsync(selectedPdfFiles, outputFolder, auditor: Environment.UserName);
            var message = result.Success
                ? LocalizationService.Instance.Format("DOCUMENTS.MSG.BATCH_CONVERT_TO_WORD_SUCCESS", $"{result.OutputFilePath}", $"{result.TotalFilesProcessed}", $"{result.PageCount}")
                : LocalizationService.Instance.Format("DOCUMENTS.MSG.BATCH_CONVERT_TO_WORD_FAILED", $"{result.ErrorMessage ?? LocalizationService.Instance["GENERAL.ERROR"]}");

            MessageBox.Show(message, result.Success ? LocalizationService.Instance["GENERAL.SUCCESS"] : LocalizationService.Instance["GENERAL.ERROR"], MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                LocalizationService.Instance.Format("DOCUMENTS.MSG.BATCH_CONVERT_TO_WORD_ERROR", ex.Message),
                LocalizationService.Instance["GENERAL.ERROR"],
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    /// <summary>
    /// The document code must be read before the background work because the selection can change
    /// while it runs.
    /// </summary>
    private async Task OpenSelectedDocumentPdfFolderAsync()
    {
        // Chỉ thao tác khi đã chọn một bản ghi trong danh sách
        if (SelectedDocument == null || string.IsNullOrEmpty(SelectedDocument.DocumentCode)) return;

        try
        {
            var documentCode = SelectedDocument.DocumentCode;
            var targetPath = string.Empty;

            // The settings call is waited on synchronously inside a pool thread, which keeps the
            // blocking wait off the UI thread.
            await Task.Run(() =>
            {
                // Thư mục lưu trữ chuẩn của hệ thống
                var baseFolder = _settingsService?.GetDefaultStoragePathAsync().GetAwaiter().GetResult() ?? RenreLin.Shared.AppPaths.DataRoot;
                // A subfolder named exactly after the document code is preferred; otherwise the
                // storage root itself is searched.
                var subFolder = Path.Combine(baseFolder, documentCode);

                // Ưu tiên mở thư mục con theo mã tài liệu chính xác, fallback sang thư mục gốc
                targetPath = Directory.Exists(subFolder) ? subFolder : baseFolder;
            });

            // Covers the case where even the storage root does not exist.
            if (!Directory.Exists(targetPath))
            {
                MessageBox.Show(
                    LocalizationService.Instance["DOCUMENTS.MSG.PDF_FOLDER_NOT_EXIST"],
                    LocalizationService.Instance["GENERAL.WARNING"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            // Tìm các file PDF tương ứng với mã tài liệu trong thư mục xác định
            var relatedFiles = Directory.GetFiles(targetPath, "*.pdf")
                .Where(f => Path.GetFileNameWithoutExtension(f).Contains(documentCode, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // With one or more matches, Explorer opens with the first file returned highlighted;
            // with none, the folder is opened through the shell.
            if (relatedFiles.Length > 0)
            {
                // Highlight (select) PDF files within Windows Explorer
                var filePath = relatedFiles[0];
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{filePath}\"",
                    UseShellExecute = true,
                    CreateNoWindow = true
                });
            }
            else
            {
                // Fallback to a standard folder open if no direct matching file exists
                Process.Start(new ProcessStartInfo
                {
                    FileName = targetPath,
                    UseShellExecute = true,
                    CreateNoWindow = true
                });
            }
        }
        catch (Exception ex)
        {
            // Any failure from the file system or from starting a process ends here with the error
            // text.
            MessageBox.Show(
                LocalizationService.Instance.Format("DOCUMENTS.MSG.OPEN_PDF_FOLDER_ERROR", ex.Message),
                LocalizationService.Instance["GENERAL.ERROR"]
            );
        }
    }

    private async Task OpenSelectedDocumentInExternalViewerAsync()
    {
        // Opening also requires the SQLite provider; any other provider gets the same "record does
        // not exist" warning as a missing selection.
        if (SelectedDocument?.Document == null || string.IsNullOrWhiteSpace(SelectedDocument.DocumentCode) || !_context.Database.IsSqlite())
        {
            MessageBox.Show(
                LocalizationService.Instance["DOCUMENTS.MSG.PDF_RECORD_NOT_EXIST"],
                LocalizationService.Instance["GENERAL.WARNING"],
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
            return;
        }

        var doc = SelectedDocument.Document;

        DocumentVersion? latestVersion = null;
        // Versions already loaded for the selection are used first, ordered current first and then
        // by highest version number.
        if (DocumentVersions?.Any() == true)
        {
            latestVersion = DocumentVersions
                .OrderByDescending(v => v.IsCurrent)
                .ThenByDescending(v => v.VersionNumber)
                .FirstOrDefault();
        }

        // Queries the database only when nothing was loaded, using the same ordering.
        latestVersion ??= await _context.DocumentVersions
            .AsNoTracking()
            .Where(v => v.Document.Id == doc.Id)
            .OrderByDescending(v => v.IsCurrent)
            .ThenByDescending(v => v.VersionNumber)
            .FirstOrDefaultAsync();

        if (latestVersion == null)
        {
            MessageBox.Show(
                LocalizationService.Instance.Format("DOCUMENTS.MSG.NOT_FOUND_VERSION", $"{doc.Code}"),
                LocalizationService.Instance["GENERAL.WARNING"],
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
            return;
        }

        // Chọn tệp phù hợp nhất để mở bằng ứng dụng ngoài
        DocumentVersionFile? safetyFileToOpen;
        // Files already shown for the selected version take priority, and their first entry is
        // used whatever its type.
        if (SelectedVersionFiles?.Any() == true)
        {
            safetyFileToOpen = SelectedVersionFiles[0];
        }
        else
        {
            var allFiles = await _context.DocumentVersionFiles
                .AsNoTracking()
                .Where(f => f.DocumentVersion.Id == latestVersion.Id)
                .ToListAsync();

            // Otherwise the choice falls through in order: a PDF type file, a listed document
            // extension taken from the file name or else the path, an image extension, a JSON
            // name, an original image type, and finally any file.
            safetyFileToOpen = allFiles
                .FirstOrDefault(f => f.FileType == "PDF") 
                ?? allFiles.FirstOrDefault(f => SafeExternalDocumentExtensions.Contains(Path.GetExtension(f.FileName ?? f.FilePath)))
                ?? allFiles.FirstOrDefault(f => SupportedImageExtensions.Contains(Path.GetExtension(f.FileName ?? f.FilePath)))
                ?? allFiles.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.FileName) && f.FileName!.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                ?? allFiles.FirstOrDefault(f => f.FileType == "OriginalImage")
                ?? allFiles.FirstOrDefault();
        }

        if (safetyFileToOpen == null)
        {
            MessageBox.Show(
                LocalizationService.Instance["DOCUMENTS.MSG.NOT_FOUND_SAFE_FILE"],
                LocalizationService.Instance["GENERAL.WARNING"],
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
            return;
        }

        // When the file is not on disk and the download command allows it, the file is downloaded
        // before trying again.
        if (!TryResolveDocumentFilePath(safetyFileToOpen, out var resolvedFilePath))
        {
            if (DownloadVersionFileCommand.CanExecute(safetyFileToOpen))
            {
                await DownloadVersionFileCommand.ExecuteAsync(safetyFileToOpen);
                // Reads the file's path after the download, to use as a last candidate if both
                // resolution attempts fail.
                var refreshedResolvedFilePath = safetyFileToOpen.FilePath;

                // Tries again with the cached root, then with a freshly loaded root in case the
                // storage setting changed.
                if (!TryResolveDocumentFilePath(safetyFileToOpen, out resolvedFilePath) &&
                    !TryResolveDocumentFilePath(safetyFileToOpen, out resolvedFilePath, invalidateCache: true) &&
                    !string.IsNullOrWhiteSpace(refreshedResolvedFilePath))
                {
                    resolvedFilePath = refreshedResolvedFilePath;
                }
            }
        }

        // This one check covers every path above, including a failed resolution, whose out value
        // is still the combined path.
        if (string.IsNullOrWhiteSpace(resolvedFilePath) || !File.Exists(resolvedFilePath))
        {
            MessageBox.Show(
                LocalizationService.Instance.Format("DOCUMENTS.MSG.FILE_NOT_EXIST_LOCAL", $"{safetyFileToOpen.FileName}"),
                LocalizationService.Instance["GENERAL.WARNING"],
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
            return;
        }

        try
        {
            // The shell opens the file with the application registered for its extension.
            Process.Start(new ProcessStartInfo { FileName = resolvedFilePath, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                LocalizationService.Instance.Format("DOCUMENTS.MSG.OPEN_EXTERNAL_VIEWER_ERROR", ex.Message),
                LocalizationService.Instance["GENERAL.ERROR"]
            );
        }
    }

    /// <summary>
    /// Null means the storage root is not loaded yet; an empty string means there is no settings
    /// service or no configured path, and relative file paths then stay relative.
    /// </summary>
    private string? _documentStorageRoot;

    // Đường dẫn đầy đủ của tệp phiên bản (đường dẫn tương đối tính từ thư mục lưu trữ)
    private bool TryResolveDocumentFilePath(DocumentVersionFile file, out string resolvedFilePath, bool invalidateCache = false)
    {
        // The root is loaded on first use or when a caller forces a reload; otherwise the cached
        // value is reused.
        if (invalidateCache || _documentStorageRoot == null)
            _documentStorageRoot = Task.Run(async () => _settingsService != null ? await _settingsService.GetDefaultStoragePathAsync() : null).GetAwaiter().GetResult() ?? string.Empty;

        // Rooted paths are used as they are; a relative path such as "A1\v2\doc.pdf" is joined
        // under the storage root.
        resolvedFilePath = Path.IsPathRooted(file.FilePath) ? file.FilePath : Path.Combine(_documentStorageRoot, file.FilePath);
        // The out value is set even when the file is missing, so callers can still report or reuse
        // it.
        return File.Exists(resolvedFilePath);
    }
}
