/*
 * Exports every repository document that matches the grid's current filters to an .xlsx workbook,
 * loading the full filtered set from the database rather than the visible page. The command checks
 * that no load or export is running and that the ExportData licence feature is allowed, asks for a
 * target file, queries the documents, then loads all their non-deleted versions and files in one
 * batch. One pass over the documents builds a row per document along with page, OCR and QC totals.
 * Those totals feed the KPI list and summary row, which are written off the UI thread with the
 * filter description. IsExporting is raised only after the dialog succeeds and is cleared in
 * finally on every later exit path.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Pdf;
using RenreLin.Shared;

namespace RenreLin.ViewModels
{
    public partial class DocumentsViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Xuất Excel toàn bộ danh sách hồ sơ đã khớp bộ lọc hiện tại (Dự án / Lô / Từ khóa /
        /// Khoảng thời gian) của Kho tài liệu. Lấy đủ dữ liệu theo bộ lọc từ cơ sở dữ liệu —
        /// không phụ thuộc vào trang (page) đang hiển thị trên lưới. Yêu cầu bản quyền
        /// <c>ExportData</c>. Tên tệp:
        /// <c>KhoTaiLieu_yyyyMMdd_HHmmss.xlsx</c>.
        /// </summary>
        [RelayCommand]
        private async Task ExportExcelAsync()
        {
            // Returns silently while documents are loading or another export is running, so
            // repeated clicks cannot start overlapping exports.
            if (IsLoading || IsExporting)
            {
                return;
            }

            // The licence is checked before the dialog opens, so a user without the feature never
            // gets to pick a file.
            if (!_licenseManager.IsFeatureAllowed("ExportData"))
            {
                System.Windows.MessageBox.Show(_licenseManager.GetFeatureLockReason("ExportData"), LocalizationService.Instance["Dv.S052"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = LocalizationService.Instance["Documents.ExportExcelDialogTitle"],
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = $"KhoTaiLieu_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };

            // ShowDialog returns bool?, so a cancelled or closed dialog (false or null) ends the
            // command before IsExporting is touched.
            if (saveDialog.ShowDialog() != true)
            {
                return;
            }

            // IsExporting is set only after a file is chosen, so a cancel needs no reset, and the
            // finally block clears it on the empty-result return, on errors and on success.
            IsExporting = true;
            try
            {
                // Toàn bộ kết quả Kho tài liệu khớp bộ lọc hiện tại (giống SummarizeSelectionAsync
                // nhưng xuất Excel thay vì phiếu tóm tắt bàn giao Word).
                var repositoryQuery = await BuildRepositoryDocumentsQueryAsync();
                // Newest documents come first, and this order decides the row numbers in the
                // No./STT column.
                var matching = await repositoryQuery
                    .OrderByDescending(d => d.CreatedAt)
                    .ToListAsync();

                // An empty result only shows an information message, and no file is written.
                if (matching.Count == 0)
                {
                    StatusText = LocalizationService.Instance["Documents.ExportExcelEmpty"];
                    System.Windows.MessageBox.Show(StatusText, LocalizationService.Instance["Dv.S052"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }

                StatusText = LocalizationService.Instance.Format("DvI.T090", matching.Count);

                // Loads the versions for all matched documents in a single query, and EF Core
                // turns the Contains over the id list into an IN clause. AsNoTracking keeps these
                // read-only rows out of the change tracker, and Include loads the file lists that
                // the format column needs.
                var docIds = matching.Select(d => d.Id).ToList();
                var versions = await _context.DocumentVersions
                    .AsNoTracking()
                    .Include(v => v.Files)
                    .Where(v => !v.IsDeleted && docIds.Contains(v.DocumentId))
                    .ToListAsync();

                bool isEn = LocalizationService.Instance.IsEnglish;
                var locale = LocalizationService.Instance;
                // The thirteen headers fix the column order. Every row and the summary row must
                // keep this order, and the exporter's indices 4 and 12 point at Project and
                // Created At.
                var excelHeaders = new List<string>(isEn
                    ? [
                        "No.", "Document Code", "Title", "Document Type", "Project", "Batch",
                        "Version", "File Formats", "Pages", "Repository Status", "OCR Status", "QC Status", "Created At"
                    ]
                    : [
                        "STT", "Mã hồ sơ", "Tiêu đề", "Loại tài liệu", "Dự án", "Lô",
                        "Phiên bản", "Định dạng tệp", "Số trang", "Trạng thái kho", "Trạng thái OCR", "Trạng thái QC", "Ngày tạo"
                    ]);

                var excelRows = new List<IReadOnlyList<string>>(matching.Count);
                int sumPages = 0;
                int ocrDone = 0;
                int qcApproved = 0;
                int sttCounter = 0;

                foreach (var doc in matching)
                {
                    sttCounter++;
                    // Groups the preloaded versions in memory by document, highest version number
                    // first. If no version is flagged current, the fallback picks the highest one,
                    // so versions 1, 2 and 3 with none current give V3.
                    var docVersions = versions
                        .Where(v => v.DocumentId == doc.Id)
                        .OrderByDescending(v => v.VersionNumber)
                        .ToList();
                    var currentVersion = docVersions.FirstOrDefault(v => v.IsCurrent) ?? docVersions.FirstOrDefault();
                    // Lists the distinct non-deleted file types of the chosen version, leaving out
                    // OriginalImage and Metadata. A document with no version gets an empty list.
                    var formats = currentVersion?.Files
                        .Where(f => !f.IsDeleted && f.FileType != "OriginalImage" && f.FileType != "Metadata")
                        .Select(f => f.FileType)
                        .Distinct()
                        .ToList() ?? [];

                    // When no format remains, the cell shows "PDF" instead of staying blank.
                    if (formats.Count == 0)
                    {
                        formats.Add("PDF");
                    }

                    // Counts non-deleted pages when a Pages collection is present and not empty,
                    // and otherwise uses the stored PageCount. Five pages with one deleted gives
                    // 4, and if all of them are deleted the result is 0, not PageCount.
                    var pageCount = doc.Pages != null && doc.Pages.Count > 0
                        ? doc.Pages.Count(p => !p.IsDeleted)
                        : doc.PageCount;
                    sumPages += pageCount;

                    // These counters are used only for the KPI block and the summary row.
                    if (doc.OcrStatus == OcrStatus.Completed) ocrDone++;
                    if (doc.QcStatus == QcStatus.Approved) qcApproved++;

                    // Cells follow the header order. A missing title, type, project or batch
                    // becomes "—", a missing version shows as V1, and CreatedAt is converted to
                    // local time and formatted with the invariant culture.
                    excelRows.Add(
                    [
                        sttCounter.ToString(CultureInfo.InvariantCulture),
                        doc.Code,
                        doc.Title ?? "—",
                        string.IsNullOrWhiteSpace(doc.DocumentType) ? "—" : doc.DocumentType,
                        doc.Batch?.Project?.Name ?? "—",
                        doc.Batch?.Code ?? "—",
                        $"V{currentVersion?.VersionNumber ?? 1}",
                        string.Join(", ", formats),
                        pageCount.ToString(CultureInfo.InvariantCulture),
                        locale.GetEnumText(doc.RepositoryStatus),
                        locale.GetEnumText(doc.OcrStatus),
                        locale.GetEnumText(doc.QcStatus),
                        doc.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)
                    ]);
                }

                // N0 with the invariant culture adds comma group separators, so 12345 becomes
                // "12,345" whatever the UI language is.
                var excelKpis = new List<(string Label, string Value)>(isEn
                    ?
                    [
                        ("Total documents", matching.Count.ToString("N0", CultureInfo.InvariantCulture)),
                        ("Total pages", sumPages.ToString("N0", CultureInfo.InvariantCulture)),
                        ("OCR completed", ocrDone.ToString("N0", CultureInfo.InvariantCulture)),
                        ("QC approved", qcApproved.ToString("N0", CultureInfo.InvariantCulture))
                    ]
                    :
                    [
                        ("Tổng số hồ sơ", matching.Count.ToString("N0", CultureInfo.InvariantCulture)),
                        ("Tổng số trang", sumPages.ToString("N0", CultureInfo.InvariantCulture)),
                        ("Đã OCR", ocrDone.ToString("N0", CultureInfo.InvariantCulture)),
                        ("Đã duyệt QC", qcApproved.ToString("N0", CultureInfo.InvariantCulture))
                    ]);

                // A project filter whose Id is Guid.Empty is treated as the "all projects" choice.
                var excelProjectInfo = (SelectedProjectFilter != null && SelectedProjectFilter.Id != Guid.Empty)
                    ? SelectedProjectFilter.Name
                    : (isEn ? "All projects" : "Tất cả dự án");

                string excelPeriodInfo;
                // Builds the period text from whichever date bounds are set. Only a start gives
                // "From …", only an end gives "Until …", and neither gives "All time".
                if (DateFromFilter.HasValue && DateToFilter.HasValue)
                {
                    var from = DateFromFilter.Value;
                    var to = DateToFilter.Value;
                    excelPeriodInfo = isEn
                        ? $"From {from:dd/MM/yyyy} to {to:dd/MM/yyyy}"
                        : $"Từ {from:dd/MM/yyyy} đến {to:dd/MM/yyyy}";
                }
                else if (DateFromFilter.HasValue)
                {
                    excelPeriodInfo = isEn
                        ? $"From {DateFromFilter.Value:dd/MM/yyyy}"
                        : $"Từ {DateFromFilter.Value:dd/MM/yyyy}";
                }
                else if (DateToFilter.HasValue)
                {
                    excelPeriodInfo = isEn
                        ? $"Until {DateToFilter.Value:dd/MM/yyyy}"
                        : $"Đến {DateToFilter.Value:dd/MM/yyyy}";
                }
                else
                {
                    excelPeriodInfo = isEn ? "All time" : "Toàn bộ thời gian";
                }

                // Batch and keyword filters are added to the period text with a bullet separator,
                // and the keyword is trimmed. The same Guid.Empty rule means "all batches".
                if (SelectedBatchFilter != null && SelectedBatchFilter.Id != Guid.Empty)
                {
                    excelPeriodInfo += isEn ? " • Batch: " + SelectedBatchFilter.Code : " • Lô: " + SelectedBatchFilter.Code;
                }

                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    excelPeriodInfo += isEn ? " • Keyword: " + SearchText.Trim() : " • Từ khóa: " + SearchText.Trim();
                }

                // The summary row also has thirteen cells. Its label goes in column 0, the
                // document count under Title (index 2) and the page total under Pages (index 8).
                // Unlike the KPIs, the count is formatted with the current culture and the page
                // total has no group separators.
                var excelSummaryRow = new List<string>
                {
                    isEn ? "TOTAL" : "TỔNG CỘNG",
                    string.Empty,
                    isEn ? $"{matching.Count:N0} documents" : $"{matching.Count:N0} tài liệu",
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    sumPages.ToString(CultureInfo.InvariantCulture),
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty
                };

                var excelReportTitle = isEn
                    ? "DIGITIZED DOCUMENTS - DOCUMENT REPOSITORY"
                    : "DANH SÁCH TÀI LIỆU ĐÃ SỐ HÓA - KHO TÀI LIỆU";

                // Writes the workbook on a thread-pool thread so the UI stays responsive. The
                // captured lists are not modified afterwards.
                await Task.Run(() =>
                {
                    RenreLinExcelExporter.Export(
                        filePath: saveDialog.FileName,
                        reportTitle: excelReportTitle,
                        headers: excelHeaders,
                        rows: excelRows,
                        kpis: excelKpis,
                        projectInfo: excelProjectInfo,
                        periodInfo: excelPeriodInfo,
                        summaryRow: excelSummaryRow,
                        groupByColumnIndex: 4,
                        sortByColumnIndex: 12);
                });

                StatusText = LocalizationService.Instance.Format("DvI.T091", matching.Count, saveDialog.FileName);
                System.Windows.MessageBox.Show(
                    StatusText,
                    LocalizationService.Instance["Documents.ExportExcelSuccessTitle"],
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);

                // Mở thư mục chứa file vừa xuất thay vì mở file (giữ nguyên quy ước ManualExport).
                try
                {
                    // The explorer /select switch opens the containing folder with the new file
                    // highlighted. A failure here is swallowed because the export itself has
                    // already succeeded.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"/select,\"{saveDialog.FileName}\"",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    // Không có Explorer trong môi trường chạy — bỏ qua, không ảnh hưởng kết quả xuất.
                }
            }
            catch (Exception ex)
            {
                // Errors from the query or the exporter are logged with their full exception, and
                // the user sees only the innermost message.
                ExceptionDiagnostics.Log("Xuất Excel kho tài liệu", ex);
                StatusText = LocalizationService.Instance.Format("DvI.T092", ExceptionDiagnostics.GetInnermostMessage(ex));
                System.Windows.MessageBox.Show(StatusText, LocalizationService.Instance["Dv.S038"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path after a file was chosen, so the command becomes available
                // again after success, an empty result or a failure.
                IsExporting = false;
            }
        }
    }
}
