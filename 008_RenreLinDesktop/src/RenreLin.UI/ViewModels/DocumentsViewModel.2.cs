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
using RenreLin.Models;

namespace RenreLin.ViewModels;

public partial class DocumentsViewModel : ObservableObject, IDisposable
{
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

    public class QuickFilterItem
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
    }

    [RelayCommand]
    private async Task ExportRepositoryExcelAsync()
    {
        var saveDialog = new SaveFileDialog
        {
            Filter = "Excel 2007+ (*.xlsx)|*.xlsx",
            FileName = $"BaoCaoChiTietHeThong_{DateTime.Now:ddMMyyyy_HHmm}.xlsx"
        };

        if (saveDialog.ShowDialog() != true)
            return;

        // Lấy dữ liệu độc lập với ý nghĩa khớp chính xác bộ lọc UI
        var filteredDataToExport = await GetFilteredDocumentsQuery();

        var docIds = await filteredDataToExport.Select(d => d.Id).ToListAsync();

        var exportDocExtra = await _db.Documents.AsNoTracking().Include(d => d.Pages).Where(d => docIds.Contains(d.Id)).ToListAsync();

        var versions = docIds.Any() ? await _db.DocumentVersions.AsNoTracking().Include(v => v.Files).Where(v => docIds.Contains(v.DocumentId)).ToListAsync() : new();
        var metadataVals = docIds.Any() ? await _db.DocumentMetadataValues.AsNoTracking().Include(m => m.FieldDefinition).Where(m => docIds.Contains(m.DocumentId)).ToListAsync() : new();

        var allDefs = await _db.MetadataFieldDefinitions
            .AsNoTracking()
            .Where(d => d.IsActive && !d.IsDeleted && d.ShowInSearchResults)
            .OrderBy(d => d.DisplayOrder)
            .ToListAsync();
            
        var defsForColumns = allDefs
            .ToList()
            .GroupBy(d => d.Code)
            .Select(g => g.First())
            .OrderBy(d => d.DisplayOrder) 
            .ToList();

        // Ánh xạ Đối tượng (Entity) sang Hiển thị (ViewModel) để tái sử dụng EvaluateRetention
        var exportedVms = exportDocExtra.Select(d => new DocumentViewModelItem(d) { PageCount = d.Pages?.Count ?? 0 }).ToList();

        var isEn = LocalizationService.Instance.CurrentCulture.TwoLetterISOLanguageName == "en";
        var reportTitle = isEn ? "COMPREHENSIVE DOCUMENT CENSUS" : "BÁO CÁO CHI TIẾT HOÀN THIỆN HỆ THỐNG";
        var projectInfo = _project.Code;
        var periodInfo = isEn ? "Period: Full" : "Khoảng thống kê: Toàn bộ";

        // Khởi tạo bộ KPI
        var totalDocs = exportDocExtra.Count;
        var totalPages = exportDocExtra.Sum(d => d.PageCount);
        var totalVersions = versions.Count;

        var stagingC = exportDocExtra.Count(d => d.Status == DocumentStatus.Draft);
        var ocrC = exportDocExtra.Count(d => d.Status == DocumentStatus.Processing);
        var signedC = exportDocExtra.Count(d => d.SignatureStatus == SignatureStatus.Signed);
        var unsignedC = exportDocExtra.Count(d => d.SignatureStatus == SignatureStatus.Unsigned);

        var expiringSoon = exportedVms.Count(d => d.RetentionEvaluation.RowStateClass == "warning" && d.RetentionEvaluation.ExpiryDate != null);
        var expired = exportedVms.Count(d => d.RetentionEvaluation.RowStateClass == "expired" && d.RetentionEvaluation.ExpiryDate != null);
        var permanent = exportedVms.Count(d => d.RetentionEvaluation.ExpiryDate == null && d.RetentionEvaluation.RowStateClass == "transferred");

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
        foreach (var def in defsForColumns) headers.Add(def.Label);
        headers.AddRange(new[] { isEn ? "Versions" : "Phiên bản", isEn ? "Pages" : "Số trang", isEn ? "Status" : "Trạng thái", isEn ? "Signed" : "Ký số", isEn ? "Stream / Video" : "Luồng / Video", isEn ? "Retention" : "Thời hạn & Lưu trữ", isEn ? "Updated At" : "Thời gian cập nhật" });

        var rows = new List<IReadOnlyList<string>>();
        var isOnlyOneDoc = exportedVms.Count == 1;
        var index = 1;

        foreach (var vmItem in exportedVms)
        {
            var v = vmItem.Document;
            
            var numVersions = versions.Count(ver => ver.DocumentId == v.Id);
            var signType = v.SignatureStatus == SignatureStatus.Signed
                ? (isEn ? "Signed" : "Đã ký")
                : (isEn ? "Unsigned" : "Chưa ký");

            var confStr = string.IsNullOrWhiteSpace(v.Confidentiality)
                 ? (isEn ? "Normal" : "Bình thường")
                 : v.Confidentiality;

            var sStatus = v.BusinessStatus != BusinessStatus.Custom 
                 ? EnumLabels.GetName(v.BusinessStatus) 
                 : (string.IsNullOrWhiteSpace(v.CustomBusinessStatus) 
                     ? v.Status.ToString() 
                     : v.CustomBusinessStatus);

            // Cột hiện hành gán dữ liệu Metadata Custom động
            var rowData = new List<string> { index.ToString(), v.DocumentId ?? "" };

            foreach (var def in defsForColumns)
            {
                var valMeta = metadataVals.FirstOrDefault(m => m.FieldDefinition.Code == def.Code && m.DocumentId == v.Id);
                rowData.Add(valMeta?.Value ?? "");
            }

            rowData.AddRange(new[] {
                numVersions.ToString(),
                v.PageCount.ToString(),
                sStatus ?? "",
                signType,
                confStr,
                vmItem.RetentionEvaluation.StatusLabel,
                v.ModifiedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
            });

            rows.Add(rowData);
            index++;
        }

        var summaryRow = new List<string>();
        if (rows.Any())
        {
            summaryRow.Add(index.ToString());
            summaryRow.Add("");

            for (var i = 2; i < headers.Count - 7; i++)
            {
                summaryRow.Add("");
            }

            summaryRow.Add(versions.Count.ToString());
            summaryRow.Add(exportDocExtra.Sum(d => d.PageCount).ToString());
            summaryRow.Add(isEn ? "Summary" : "Tổng hợp");
            summaryRow.Add($"{signedC}/{totalDocs}");
            summaryRow.Add($"{unsignedC}/{totalDocs}");
            summaryRow.Add($"{expiringSoon}/{totalDocs}");
            summaryRow.Add("");
        }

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

        MessageBox.Show(LocalizationService.Instance.Format("DOCUMENTS.MSG.EXPORT_EXCEL_SUCCESS", saveDialog.FileName), LocalizationService.Instance["DOCUMENTS.MSG.EXPORT_EXCEL_SUCCESS_TITLE"], MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        if (SelectedDocument is null) return;
        var d = SelectedDocument;

        var result = MessageBox.Show(
            LocalizationService.Instance.Format("DOCUMENTS.MSG.DELETE_CONFIRM", $"{d.DocumentId}"),
            LocalizationService.Instance["DOCUMENTS.MSG.DELETE_CONFIRM_TITLE"], MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        d.Document.IsDeleted = true;
        d.Document.ModifiedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();

        _allDocuments.Remove(d);
        UpdateTotalPagesKpi();
        Documents.Remove(d);
    }

    [RelayCommand]
    private async Task OpenInProcessingWorkspaceAsync()
    {
        // Wire into Processing workspace
        var currentWindow = System.Windows.Application.Current.MainWindow;
        if (currentWindow != null)
        {
            var navService = ServiceRegistry.Services.GetService(typeof(INavigationService)) as INavigationService;
            if (navService != null)
            {
                var processingPageType = Type.GetType("RenreLin.Views.Pages.ProcessingWorkspacePage, RenreLin");
                if (processingPageType != null)
                {
                    navService.NavigateTo(processingPageType);
                    
                    // Propagate active document to Processing workspace Phase 1
                    var processingPage = ServiceRegistry.Services.GetService(processingPageType) as System.Windows.Controls.Page;
                    if (processingPage?.DataContext is ProcessingWorkspaceViewModel processingVm && SelectedDocument?.Document != null)
                    {
                        await processingVm.LoadExistingDocumentAsync(SelectedDocument.Document);
                    }
                    else if (processingPage?.DataContext is ProcessingWorkspaceViewModel processingVmNull)
                    {
                        await processingVmNull.LoadExistingDocumentAsync(null);
                    }
                    
                    var toast = new RenreLin.Views.Dialogs.ToastWindow(
                        LocalizationService.Instance.Format("DOCUMENTS.MSG.OPEN_WORKSPACE", SelectedDocument?.DocumentId ?? "N/A"));
                    toast.OwnerWindow = currentWindow;
                    toast.Show();
                }
            }
        }
    }

    [RelayCommand]
    private async Task PublishDocumentAsync()
    {
        if (SelectedDocument == null) return;
        var doc = SelectedDocument.Document;

        // Kiểm tra xem CDN có đang Offline không trước khi Publish
        // (Vì Publish tới CDN luôn là hành động mạng gốc bắt buộc)
        var netDetector = new NetworkDetectorService();
        var status = await netDetector.DetectAsync();
        if (status != NetworkStatus.Internet && status != NetworkStatus.Intranet)
        {
            MessageBox.Show(
                LocalizationService.Instance.Format("PROCESSING.MSG.OFFLINE_PUBLISH_FAILED", status),
                LocalizationService.Instance["GENERAL.ERROR"],
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
            return;
        }

        // Kiểm tra Document đã Open chưa
        if (doc.Status != DocumentStatus.Open)
        {
            MessageBox.Show(
                LocalizationService.Instance.Format("DOCUMENTS.MSG.PUBLISH_NEEDS_IMAGE_MODE", doc.DocumentId, doc.Status.ToString()),
                LocalizationService.Instance["DOCUMENTS.MSG.PUBLISH_WARNING_TITLE"],
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
            return;
        }

        var result = MessageBox.Show(
            LocalizationService.Instance.Format("DOCUMENTS.MSG.PUBLISH_CONFIRM", doc.DocumentId),
            LocalizationService.Instance["DOCUMENTS.MSG.PUBLISH_CONFIRM_TITLE"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question
        );
        if (result != MessageBoxResult.Yes) return;

        try
        {
            PublishResult publishResult;
            if (_context != null)
            {
                publishResult = await _context.CommunicatorService.PublishDocumentAsync(doc.Id);
            }
            else
            {
                // Fallback: dùng Thin Client mode
                var config = await _db.ProjectConfigs.FirstAsync();
                using var publisher = new RenreLin.Sync.PublisherService(
                    _db, config.CdnUrl, CancellationToken.None);
                publishResult = await publisher.PublishDocumentAsync(doc.Id);
            }
            
            var message = publishResult.Success
                ? LocalizationService.Instance.Format("DOCUMENTS.MSG.PUBLISH_SUCCESS", $"{publishResult.PagesUploaded}", $"{publishResult.PublishedPath}")
                : LocalizationService.Instance.Format("DOCUMENTS.MSG.PUBLISH_FAILED", publishResult.ErrorMessage ?? LocalizationService.Instance["GENERAL.ERROR"]);

            MessageBox.Show(
                message,
                publishResult.Success
                    ? LocalizationService.Instance["DOCUMENTS.MSG.PUBLISH_SUCCESS_TITLE"]
                    : LocalizationService.Instance["DOCUMENTS.MSG.PUBLISH_FAILED_TITLE"],
                MessageBoxButton.OK,
                publishResult.Success ? MessageBoxImage.Information : MessageBoxImage.Error
            );

            if (publishResult.Success)
            {
                await LoadDocumentsAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                LocalizationService.Instance.Format("DOCUMENTS.MSG.PUBLISH_ERROR_DETAIL", ex.Message),
                LocalizationService.Instance["GENERAL.ERROR"],
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    [RelayCommand]
    private async Task SignDocumentAsync()
    {
        if (SelectedDocument == null) return;
        var doc = SelectedDocument.Document;

        // Tìm file PDF mới nhất của tài liệu
        var latestVersion = await _db.DocumentVersions
            .Include(v => v.Files)
            .Where(v => v.DocumentId == doc.Id)
            .OrderByDescending(v => v.VersionNumber)
            .FirstOrDefaultAsync();

        var pdfFile = latestVersion?.Files?.FirstOrDefault(f => !f.IsDeleted && f.FileType == "PDF");
        if (pdfFile == null)
        {
            MessageBox.Show(
                LocalizationService.Instance.Format("DOCUMENTS.MSG.SIGN_NO_PDF", $"{doc.DocumentId}"),
                LocalizationService.Instance["DOCUMENTS.MSG.SIGN_NO_PDF_TITLE"],
                MessageBoxButton.OK, MessageBoxImage.Warning
            );
            return;
        }

        // Đảm bảo có ít nhất 1 provider (local cert)
        EnsureSignatureProvidersLoaded();

        if (_selectedSignatureProvider == null)
        {
            MessageBox.Show(
                LocalizationService.Instance["DOCUMENTS.MSG.SELECT_PROVIDER"],
                LocalizationService.Instance["GENERAL.ERROR"],
                MessageBoxButton.OK, MessageBoxImage.Warning
            );
            return;
        }

        var defaultProviderName = await _settingService.GetAsync(SettingKeys.DefaultSignatureProvider, "LocalCertificate");
        var provider = AvailableSignatureProviders.FirstOrDefault(
            p => p.ProviderName.Equals(defaultProviderName, StringComparison.OrdinalIgnoreCase))
            ?? AvailableSignatureProviders.First();

        var signatureTypeStr = await _settingService.GetAsync(SettingKeys.DefaultSignatureType, "PAdES");
        var signatureMode = signatureTypeStr.StartsWith("CAdES", StringComparison.OrdinalIgnoreCase) ? SignatureMode.CAdES : SignatureMode.PAdES;
        var timestampAuthority = await _settingService.GetAsync(SettingKeys.DefaultTimestampAuthority, "None");
        var useTimestamp = timestampAuthority != "None" && !string.IsNullOrWhiteSpace(timestampAuthority);

        var result = MessageBox.Show(
            LocalizationService.Instance.Format("DOCUMENTS.MSG.SIGN_CONFIRM", $"{doc.DocumentId}"),
            LocalizationService.Instance["DOCUMENTS.MSG.SIGN_CONFIRM_TITLE"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question
        );
        if (result != MessageBoxResult.Yes) return;

        try
        {
            Signer signer;
            if (_context != null)
            {
                signer = _context.BuildSigner();
            }
            else
            {
                // Fallback: dùng bộ ký cục bộ
                signer = new LocalSigner(
                    _certManager,
                    new ITimestampAuthority[] { new LocalTimestampAuthority() }
                );
            }

            // Ký file PDF trên bản ghi mới nhất
            var signResult = await signer.SignAsync(pdfFile.FilePath, provider, signatureMode, useTimestamp);

            if (signResult.Success)
            {
                doc.SignatureStatus = SignatureStatus.Signed;
                await _context.SaveChangesAsync();

                SelectedDocument.SigningVM.SetSignedState(doc.SignedBy, doc.SignedAt, SignatureStatus.Signed);
                
                MessageBox.Show(
                    LocalizationService.Instance.Format("DOCUMENTS.MSG.SIGN_SUCCESS", $"{doc.DocumentId}", $"{signResult.SignerSubject}"), 
                    LocalizationService.Instance["DOCUMENTS.MSG.SIGN_SUCCESS_TITLE"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            else
            {
                MessageBox.Show(
                    LocalizationService.Instance.Format("DOCUMENTS.MSG.SIGN_FAILED", signResult.ErrorMessage ?? LocalizationService.Instance["GENERAL.ERROR"]),
                    LocalizationService.Instance["DOCUMENTS.MSG.SIGN_FAILED_TITLE"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                LocalizationService.Instance.Format("DOCUMENTS.MSG.SIGN_ERROR_DETAIL", ex.Message),
                LocalizationService.Instance["GENERAL.ERROR"],
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    [RelayCommand]
    private async Task SaveChangesAsync()
    {
        if (SelectedDocument == null) return;

        try
        {
            var doc = SelectedDocument.Document;
            var docInDb = await _db.Documents.FirstOrDefaultAsync(d => d.Id == doc.Id);
            if (docInDb != null)
            {
                docInDb.Title = doc.Title;
                docInDb.Description = doc.Description;
                docInDb.Tags = doc.Tags;
                docInDb.IsPublic = doc.IsPublic;
                docInDb.IsPinned = doc.IsPinned;
                docInDb.IsLocked = doc.IsLocked;
                docInDb.Confidentiality = doc.Confidentiality;

                // Lưu bản ghi vào Entity (Database)
                var currentId = docInDb.Id;
                foreach (var valItem in SelectedDocument.FieldVMs)
                {
                    var fieldDefId = valItem.MetaValue.FieldDefinitionId;
                    var existingVal = await _db.DocumentMetadataValues
                        .FirstOrDefaultAsync(m => m.DocumentId == currentId && m.FieldDefinitionId == fieldDefId);

                    if (existingVal != null)
                    {
                        existingVal.Value = string.IsNullOrWhiteSpace(valItem.Value) ? null : valItem.Value;
                        existingVal.ModifiedAt = DateTime.UtcNow;
                    }
                    else if (!string.IsNullOrWhiteSpace(valItem.Value))
                    {
                        var newVal = new DocumentMetadataValue
                        {
                            Id = Guid.NewGuid(),
                            DocumentId = currentId,
                            FieldDefinitionId = fieldDefId,
                            Value = valItem.Value,
                            CreatedAt = DateTime.UtcNow,
                            ModifiedAt = DateTime.UtcNow
                        };
                        _db.DocumentMetadataValues.Add(newVal);
                    }
                }
            }

            await _db.SaveChangesAsync();

            // Thông báo lưu thành công
            AppSnackbarService.Show(_snackbarService, LocalizationService.Instance["DOCUMENTS.MSG.SAVE_INFO_SUCCESS_TITLE"], LocalizationService.Instance["DOCUMENTS.MSG.SAVE_INFO_SUCCESS"], Wpf.Ui.Controls.ControlAppearance.Success);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                LocalizationService.Instance.Format("DOCUMENTS.MSG.SAVE_INFO_ERROR", ex.Message),
                LocalizationService.Instance["GENERAL.ERROR"],
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    [RelayCommand]
    private async Task DownloadVersionFileAsync(object? param)
    {
        if (param is not DocumentVersionFile file) return;

        var saveDialog = new SaveFileDialog
        {
            FileName = file.FileName,
            Filter = file.FileType == "PDF" ? "PDF Files (*.pdf)|*.pdf" : "JSON Files (*.json)|*.json"
        };

        if (saveDialog.ShowDialog() == true)
        {
            try
            {
                if (File.Exists(file.FilePath))
                {
                    File.Copy(file.FilePath, saveDialog.FileName, true);
                    MessageBox.Show(
                        LocalizationService.Instance.Format("DOCUMENTS.MSG.EXPORT_FILE_SUCCESS", $"{file.FileName}", $"{saveDialog.FileName}"),
                        LocalizationService.Instance["DOCUMENTS.MSG.EXPORT_FILE_SUCCESS_TITLE"]
                    );
                }
                else
                {
                    MessageBox.Show(
                        LocalizationService.Instance.Format("DOCUMENTS.MSG.FILE_NOT_FOUND_LOCAL", $"{file.FileName}"),
                        LocalizationService.Instance["GENERAL.WARNING"],
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    LocalizationService.Instance.Format("DOCUMENTS.MSG.EXPORT_FILE_ERROR", ex.Message), 
                    LocalizationService.Instance["GENERAL.ERROR"]
                );
            }
        }
    }

    [RelayCommand]
    private async Task DownloadOriginalsAsync()
    {
        if (SelectedDocument == null || SelectedDocument.VersionVMs?.Any() != true) return;

        var saveDialog = new SaveFileDialog
        {
            FileName = $"Originals_{SelectedDocument.DocumentId ?? SelectedDocument.Document.Id.ToString()}.zip",
            Filter = "Zip Archive (*.zip)|*.zip",
            Title = LocalizationService.Instance["DOCUMENTS.BTN.EXPORT_ORIGINALS"]
        };

        if (saveDialog.ShowDialog() == true)
        {
            try
            {
                var tempCopyDir = Path.Combine(Path.GetTempPath(), $"ExportOrg_{Guid.NewGuid():N}");
                
                Directory.CreateDirectory(tempCopyDir);

                var appendedAny = false;

                foreach (var versionVm in SelectedDocument.VersionVMs)
                {
                    if (versionVm.Files?.Any() != true) continue;

                    var firstPdf = versionVm.Files.FirstOrDefault(f => f.FileType == "PDF" && File.Exists(f.FilePath));
                    if (firstPdf != null)
                    {
                        var destPath = Path.Combine(tempCopyDir, $"v{versionVm.Version.VersionNumber}_{firstPdf.FileName}");
                        File.Copy(firstPdf.FilePath, destPath, true);
                        appendedAny = true;
                    }
                }

                if (appendedAny)
                {
                    if (File.Exists(saveDialog.FileName)) File.Delete(saveDialog.FileName);
                    System.IO.Compression.ZipFile.CreateFromDirectory(tempCopyDir, saveDialog.FileName);
                    
                    MessageBox.Show(
                        LocalizationService.Instance.Format("DOCUMENTS.MSG.EXPORT_ORIGINALS_SUCCESS", $"{saveDialog.FileName}"), 
                        LocalizationService.Instance["DOCUMENTS.MSG.EXPORT_ORIGINALS_SUCCESS_TITLE"]
                    );
                }
                else
                {
                    MessageBox.Show(
                        LocalizationService.Instance["DOCUMENTS.MSG.NO_ORIGINALS_TO_EXPORT"],
                        LocalizationService.Instance["GENERAL.WARNING"],
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                }

                Directory.Delete(tempCopyDir, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    LocalizationService.Instance.Format("DOCUMENTS.MSG.EXPORT_ORIGINALS_ERROR", ex.Message), 
                    LocalizationService.Instance["GENERAL.ERROR"]
                );
            }
        }
    }

    [RelayCommand]
    private async Task UploadVersionFileAsync()
    {
        if (SelectedDocument == null) return;

        var openDialog = new OpenFileDialog
        {
            Filter = "Version file (*.pdf;*.json)|*.pdf;*.json",
            Multiselect = false
        };

        if (openDialog.ShowDialog() != true) return;

        try
        {
            var doc = SelectedDocument.Document;
            var originalFileInfo = new FileInfo(openDialog.FileName);
            if (!originalFileInfo.Exists) return;

            var cleanName = originalFileInfo.Name;
            var existingFileOnDisk = FilePathHelper.ResolveForReading(cleanName, PdfStorageRoot, ExtraPdfSearchRoot);

            var destDir = !string.IsNullOrWhiteSpace(existingFileOnDisk) && File.Exists(existingFileOnDisk)
                ? Path.GetDirectoryName(existingFileOnDisk)!
                : FilePathHelper.ResolveStorageDirectoryPath(PdfStorageRoot);

            Directory.CreateDirectory(destDir);
            var destPath = Path.Combine(destDir, cleanName);
            
            if (!string.Equals(originalFileInfo.FullName, destPath, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(originalFileInfo.FullName, destPath, true);
            }

            var currentVer = await _db.DocumentVersions
                .Include(v => v.Files)
                .Where(v => v.Document.Id == doc.Id && v.IsCurrent)
                .FirstOrDefaultAsync();

            if (currentVer != null)
            {
                var existingFile = currentVer.Files.FirstOrDefault(f => f.FileType == "PDF");
                if (existingFile != null)
                {
                    existingFile.FilePath = destPath;
                    existingFile.FileName = cleanName;
                    existingFile.FileSizeBytes = originalFileInfo.Length;
                    existingFile.FileHash = ComputeFileHashShortened(destPath);
                }
                else
                {
                    var newFile = new DocumentVersionFile
                    {
                        Id = Guid.NewGuid(),
                        DocumentVersionId = currentVer.Id,
                        FilePath = destPath,
                        FileName = cleanName,
                        FileType = "PDF",
                        FileSizeBytes = originalFileInfo.Length,
                        FileHash = ComputeFileHashShortened(destPath)
                    };
                    currentVer.Files.Add(newFile);
                }
                await _db.SaveChangesAsync();
            }

            SelectedDocument.VersionVMs = new System.Collections.ObjectModel.ObservableCollection<DocumentVersionViewModel>(
                await _db.DocumentVersions.AsNoTracking().Include(v => v.Files)
                    .Where(v => v.DocumentId == doc.Id)
                    .OrderByDescending(v => v.VersionNumber).Select(v => new DocumentVersionViewModel(v)).ToListAsync()
            );

            // Toast
            AppSnackbarService.Show(_snackbarService, LocalizationService.Instance["DOCUMENTS.MSG.VERSION_FILE_UPLOADED_TITLE"], LocalizationService.Instance.Format("DOCUMENTS.MSG.VERSION_FILE_UPLOADED", cleanName), Wpf.Ui.Controls.ControlAppearance.Success);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                LocalizationService.Instance.Format("DOCUMENTS.MSG.VERSION_FILE_UPLOAD_ERROR", ex.Message),
                LocalizationService.Instance["GENERAL.ERROR"],
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    [RelayCommand]
    private async Task RestoreVersionAsync(object? param)
    {
        if (SelectedDocument == null || param is not DocumentVersionViewModel versionVm) return;

        var result = MessageBox.Show(LocalizationService.Instance.Format("DOCUMENTS.MSG.RESTORE_VERSION_CONFIRM", $"{versionVm.Version.VersionNumber}"), LocalizationService.Instance["GENERAL.WARNING"], MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            var doc = SelectedDocument.Document;

            // Kiểm tra toàn vẹn tệp PDF bằng mã băm
            var compatiblePdf = versionVm.Files?.FirstOrDefault(f => f.FileType == "PDF" && File.Exists(f.FilePath));
            if (compatiblePdf != null)
            {
                var actualRaw = ShubhangIKAHelper.ComputeSHA512Hash(File.ReadAllBytes(compatiblePdf.FilePath));
                if (!string.Equals(actualRaw, compatiblePdf.FileHash, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(
                        LocalizationService.Instance["DOCUMENTS.MSG.HASH_VALIDATION_ERROR"], 
                        LocalizationService.Instance["GENERAL.WARNING"], 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Error
                    );
                    return;
                }
            }

            var current = await _db.DocumentVersions.Where(v => v.DocumentId == doc.Id && v.IsCurrent).FirstOrDefaultAsync();
            if (current != null) current.IsCurrent = false;

            doc.PageCount = versionVm.Version.Pages?.Count(p => !p.IsDeleted) ?? 0;
            versionVm.Version.IsCurrent = true;
            await _db.SaveChangesAsync();

            LoadVersionPages(versionVm.Version.Id);

            AppSnackbarService.Show(_snackbarService, LocalizationService.Instance["DOCUMENTS.MSG.RESTORE_VERSION_SUCCESS_TITLE"], LocalizationService.Instance.Format("DOCUMENTS.MSG.RESTORE_VERSION_SUCCESS", $"{versionVm.Version.VersionNumber}"), Wpf.Ui.Controls.ControlAppearance.Success);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                LocalizationService.Instance.Format("DOCUMENTS.MSG.RESTORE_VERSION_ERROR", ex.Message),
                LocalizationService.Instance["GENERAL.ERROR"],
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    [RelayCommand]
    private async Task PreviewVersionFileAsync(object? param)
    {
        DocumentVersionFile? file = param as DocumentVersionFile;
        if (file == null)
        {
            if (param is DocumentVersionViewModel { Files: var filesInMemory }) 
            {
                file = filesInMemory?.FirstOrDefault(f => f.FileType == "PDF");
            }
            else if (param is DocumentVersion { Id: var verId })
            {
                file = await _db.DocumentVersionFiles.Where(f => f.DocumentVersionId == verId && f.FileType == "PDF").FirstOrDefaultAsync();
            }
        }

        if (file == null) return;

        if (string.IsNullOrWhiteSpace(file.FilePath) || !File.Exists(file.FilePath))
        {
            MessageBox.Show(
                LocalizationService.Instance.Format("DOCUMENTS.MSG.FILE_NOT_FOUND_LOCAL", $"{file.FileName}"),
                LocalizationService.Instance["GENERAL.WARNING"],
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
            return;
        }

        try
        {
            var viewerType = RenreLin.Views.Windows.PdfInAppViewerWindow.GetConfiguredViewerType();
            if (viewerType == RenreLin.Core.Configuration.AppSettings.PdfViewerTypes.Browser)
            {
                OpenPdfFile(file.FilePath);
                return;
            }

            var dialog = new RenreLin.Views.Dialogs.ImageViewDialog(file.FilePath)
            {
                Owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current?.MainWindow
            };
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                LocalizationService.Instance.Format("DOCUMENTS.MSG.PREVIEW_FILE_ERROR", ex.Message),
                LocalizationService.Instance["GENERAL.ERROR"]
            );
        }
    }

    [RelayCommand]
    private async Task ConvertCurrentPdfToWordAsync()
    {
        if (SelectedDocument == null)
        {
            MessageBox.Show(LocalizationService.Instance["DOCUMENTS.MSG.PLEASE_SELECT_DOC_TO_VIEW"], LocalizationService.Instance["GENERAL.INFORMATION"], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var doc = SelectedDocument.Document;
        if (doc == null) return;

        var latestVersion = VersionVMs.OrderByDescending(v => v.Version.VersionNumber).FirstOrDefault();
        if (latestVersion == null)
        {
            MessageBox.Show(LocalizationService.Instance["DOCUMENTS.MSG.NO_VERSION_TO_CONVERT"], LocalizationService.Instance["GENERAL.INFORMATION"], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var pdfFile = latestVersion.Files?.FirstOrDefault(f => !f.IsDeleted && f.FileType == "PDF");
        if (pdfFile == null || string.IsNullOrWhiteSpace(pdfFile.FilePath) || !File.Exists(pdfFile.FilePath))
        {
            MessageBox.Show(LocalizationService.Instance["DOCUMENTS.MSG.CURRENT_VERSION_NO_PDF"], LocalizationService.Instance["GENERAL.WARNING"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var outputFolder = _settingService != null
                ? await _settingService.GetAsync(RenreLin.Application.Services.SettingKeys.PdfStoragePath)
                : System.IO.Path.Combine(RenreLin.Core.Configuration.AppSettings.DataRoot, "Exports");
            if (string.IsNullOrWhiteSpace(outputFolder))
            {
                outputFolder = System.IO.Path.Combine(RenreLin.Core.Configuration.AppSettings.DataRoot, "Exports");
            }

            var exportService = ServiceRegistry.Services.GetService(typeof(RenreLin.Application.Services.IExportService)) as RenreLin.Application.Services.IExportService
                                ?? throw new InvalidOperationException(LocalizationService.Instance["DOCUMENTS.MSG.EXPORT_SERVICE_NOT_AVAILABLE"]);

            var result = await exportService.ExportToWordAsync([pdfFile.FilePath], outputFolder, auditor: Environment.UserName);
            var message = result.Success
                ? LocalizationService.Instance.Format("DOCUMENTS.MSG.CONVERT_TO_WORD_SUCCESS", $"{result.OutputFilePath}", $"{result.PageCount}")
                : LocalizationService.Instance.Format("DOCUMENTS.MSG.CONVERT_TO_WORD_FAILED", $"{result.ErrorMessage ?? LocalizationService.Instance["GENERAL.ERROR"]}");

            MessageBox.Show(message, result.Success ? LocalizationService.Instance["GENERAL.SUCCESS"] : LocalizationService.Instance["GENERAL.ERROR"], MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                LocalizationService.Instance.Format("DOCUMENTS.MSG.CONVERT_TO_WORD_ERROR", ex.Message),
                LocalizationService.Instance["GENERAL.ERROR"],
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    [RelayCommand]
    private async Task ExportSelectedToWordAsync()
    {
        var selectedPdfFiles = Documents
            .Where(d => d.IsSelected)
            .Select(d => d.Document)
            .Select(doc => VersionFiles?.FirstOrDefault(f => !f.IsDeleted && f.FileType == "PDF"))
            .Where(file => file != null && !string.IsNullOrWhiteSpace(file!.FilePath) && System.IO.File.Exists(file.FilePath))
            .Select(file => file!.FilePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (selectedPdfFiles.Count == 0)
        {
            MessageBox.Show(LocalizationService.Instance["DOCUMENTS.MSG.NO_SELECTED_HAS_PDF"], LocalizationService.Instance["GENERAL.INFORMATION"], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var outputFolder = _settingService != null
                ? await _settingService.GetAsync(RenreLin.Application.Services.SettingKeys.PdfStoragePath)
                : System.IO.Path.Combine(RenreLin.Core.Configuration.AppSettings.DataRoot, "Exports");
            if (string.IsNullOrWhiteSpace(outputFolder))
            {
                outputFolder = System.IO.Path.Combine(RenreLin.Core.Configuration.AppSettings.DataRoot, "Exports");
            }

            var exportService = ServiceRegistry.Services.GetService(typeof(RenreLin.Application.Services.IExportService)) as RenreLin.Application.Services.IExportService
                                ?? throw new InvalidOperationException(LocalizationService.Instance["DOCUMENTS.MSG.EXPORT_SERVICE_NOT_AVAILABLE"]);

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

    [RelayCommand]
    private void OpenPdfFolder()
    {
        _ = OpenSelectedDocumentPdfFolderAsync();
    }

    [RelayCommand]
    private void OpenCurrentPdfInExternalViewer()
    {
        _ = OpenSelectedDocumentInExternalViewerAsync();
    }

    private async Task OpenSelectedDocumentPdfFolderAsync()
    {
        // Chỉ thao tác khi đã chọn một bản ghi trong danh sách
        if (SelectedDocument == null || string.IsNullOrEmpty(SelectedDocument.DocumentId)) return;

        try
        {
            var documentCode = SelectedDocument.DocumentId;
            var targetPath = string.Empty;

            await Task.Run(() =>
            {
                // Thư mục lưu trữ chuẩn của hệ thống
                var baseFolder = _pdfStorageService.GetStorageRootDirectory();
                var subFolder = _pdfStorageService.GetStorageDirectoryPath(documentCode);

                // Ưu tiên mở thư mục con theo mã tài liệu chính xác, fallback sang thư mục gốc
                targetPath = Directory.Exists(subFolder) ? subFolder : baseFolder;
            });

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
            MessageBox.Show(
                LocalizationService.Instance.Format("DOCUMENTS.MSG.OPEN_PDF_FOLDER_ERROR", ex.Message),
                LocalizationService.Instance["GENERAL.ERROR"]
            );
        }
    }

    private async Task OpenSelectedDocumentInExternalViewerAsync()
    {
        if (SelectedDocument?.Document == null || string.IsNullOrWhiteSpace(SelectedDocument.DocumentId) || !_db.IsSqliteProvider)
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
        if (VersionVMs?.Any() == true)
        {
            latestVersion = VersionVMs
                .OrderByDescending(v => v.Version.IsCurrent)
                .ThenByDescending(v => v.Version.VersionNumber)
                .FirstOrDefault()?.Version;
        }

        latestVersion ??= await _db.DocumentVersions
            .AsNoTracking()
            .Where(v => v.Document.Id == doc.Id)
            .OrderByDescending(v => v.IsCurrent)
            .ThenByDescending(v => v.VersionNumber)
            .FirstOrDefaultAsync();

        if (latestVersion == null)
        {
            MessageBox.Show(
                LocalizationService.Instance.Format("DOCUMENTS.MSG.NOT_FOUND_VERSION", $"{doc.DocumentId}"),
                LocalizationService.Instance["GENERAL.WARNING"],
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
            return;
        }

        // Chọn tệp phù hợp nhất để mở bằng ứng dụng ngoài
        DocumentVersionFile? safetyFileToOpen;
        if (VersionFiles?.Any() == true)
        {
            safetyFileToOpen = VersionFiles[0];
        }
        else
        {
            var allFiles = await _db.DocumentVersionFiles
                .AsNoTracking()
                .Where(f => f.DocumentVersion.Id == latestVersion.Id)
                .ToListAsync();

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

        if (!TryResolveDocumentFilePath(safetyFileToOpen, out var resolvedFilePath))
        {
            if (SelectedDocument.DownloadFileCommand.CanExecute(null))
            {
                await ((IAsyncRelayCommand)SelectedDocument.DownloadFileCommand).ExecuteAsync(null);
                var refreshedResolvedFilePath = safetyFileToOpen.FilePath;

                if (!TryResolveDocumentFilePath(safetyFileToOpen, out resolvedFilePath) &&
                    !TryResolveDocumentFilePath(safetyFileToOpen, out resolvedFilePath, invalidateCache: true) &&
                    !string.IsNullOrWhiteSpace(refreshedResolvedFilePath))
                {
                    resolvedFilePath = refreshedResolvedFilePath;
                }
            }
        }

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

    public void Dispose()
    {
        CancelPendingFilterWork();
        _filterRequestCts.Dispose();
        _db.Dispose();
        GC.SuppressFinalize(this);
    }
}
