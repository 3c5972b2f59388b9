/*
 * Bundles selected documents into a zip package with a JSON manifest, and holds the commands that
 * delete, open, publish, download, upload and restore document versions. Export copies each
 * document's chosen version files into a per-document folder under a temporary staging directory.
 * When a document has no usable files, it renders the current pages through the export service
 * instead. The staging directory is then zipped into the export folder. The commands share
 * IsLoading, StatusText, SelectedDocument and Documents, and commands that change data call
 * LoadDocumentsAsync and then reselect the document by Id, because the reload produces new list
 * items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;
using RenreLin.Services;
using RenreLin.Shared;
using RenreLin.Views.Pages;
using Wpf.Ui;
using System.Windows;

namespace RenreLin.ViewModels
{
    public partial class DocumentsViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Returns null when items is null or empty, when exportRoot is blank, or when no file at
        /// all was collected. Otherwise it returns the zip path with the document and file counts.
        /// Exceptions, including cancellation, propagate to the caller, while the finally block
        /// still removes the staging directory.
        /// </summary>
        public async Task<ExportPackageResult?> ExportDocumentsToPackageAsync(IReadOnlyList<DocumentViewModelItem> items, string exportRoot, CancellationToken ct = default)
        {
            if (items == null || items.Count == 0) return null;
            if (string.IsNullOrWhiteSpace(exportRoot)) return null;

            // The export folder is created before any document is examined, so it exists even when
            // the method later returns null.
            Directory.CreateDirectory(exportRoot);
            // The stamp has one-second resolution, so two exports in the same second would share a
            // name; the counter loop before zipping resolves that.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // A fresh Guid per call gives each export its own staging folder, so parallel exports
            // never mix files.
            var tempRoot = Path.Combine(Path.GetTempPath(), "VHDOC", "export_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);

            // Folder names are compared case-insensitively, because Windows file names ignore
            // case, so "ab" and "AB" must get separate folders.
            var usedFolderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var manifestDocs = new List<Dictionary<string, object?>>();
            var totalFiles = 0;
            var docsWithFiles = 0;

            try
            {
                // Stored version file paths are relative to this storage root and are combined
                // with it below.
                var baseDir = await _settingsService.GetDefaultStoragePathAsync(ct);
                // Read once for the whole export: without ExportData, only PDF files from each
                // version are included.
                var allowExportData = _licenseManager.IsFeatureAllowed("ExportData");

                foreach (var item in items)
                {
                    ct.ThrowIfCancellationRequested();
                    var doc = item.Document;
                    // Gives every document its own folder even when codes repeat, are blank, or
                    // contain characters invalid in paths.
                    var safeCode = MakeUniqueFolderName(doc.Code, usedFolderNames);
                    var docDir = Path.Combine(tempRoot, safeCode);
                    Directory.CreateDirectory(docDir);

                    // Picks one version per document among non-deleted ones: the current version
                    // if any, because true sorts before false when descending, and otherwise the
                    // highest VersionNumber. With non-current 3 and current 1, version 1 is
                    // chosen.
                    var version = await _context.DocumentVersions
                        .AsNoTracking()
                        .Include(v => v.Files)
                        .Where(v => v.DocumentId == doc.Id && !v.IsDeleted)
                        .OrderByDescending(v => v.IsCurrent)
                        .ThenByDescending(v => v.VersionNumber)
                        .FirstOrDefaultAsync(ct);

                    var files = new List<string>();
                    if (version != null)
                    {
                        // OriginalImage files are always left out. A file passes the licence
                        // filter if ExportData is allowed, or if its FileType is PDF or its name
                        // ends in .pdf, both case-insensitively.
                        var allowedFiles = version.Files
                            .Where(f => !f.IsDeleted && f.FileType != "OriginalImage")
                            .Where(f => allowExportData || string.Equals(f.FileType, "PDF", StringComparison.OrdinalIgnoreCase) ||
                                        f.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                            .ToList();

                        foreach (var fileEntry in allowedFiles)
                        {
                            // Entries whose stored file is missing on disk are skipped without
                            // error, so the manifest lists only files actually copied.
                            var srcPath = Path.Combine(baseDir, fileEntry.FilePath);
                            if (!File.Exists(srcPath)) continue;
                            // GetFileName keeps only the last path segment of the stored name, so
                            // the copy lands directly in the document's folder. An empty result is
                            // skipped.
                            var fileName = Path.GetFileName(fileEntry.FileName);
                            if (string.IsNullOrWhiteSpace(fileName)) continue;

                            var destPath = Path.Combine(docDir, fileName);
                            File.Copy(srcPath, destPath, overwrite: true);
                            files.Add(fileName);
                        }
                    }

                    // Old data fallback: no version files -> export from current pages.
                    if (files.Count == 0)
                    {
                        // Reached when the chosen version produced nothing: no version, every file
                        // filtered out, or every source missing. The document is then exported
                        // from its current pages.
                        var pages = await _pageRepository.GetByDocumentIdAsync(doc.Id, ct: ct);
                        if (pages.Count > 0)
                        {
                            // The profile asks for a searchable PDF plus JSON metadata named by
                            // document code, written straight into this document's staging folder.
                            var fallbackProfile = new ExportProfile
                            {
                                Name = "DocumentsPageExport",
                                DocumentFormat = "SearchablePDF",
                                ImageFormat = "None",
                                MetadataFormat = "JSON",
                                NamingTemplate = "{DocumentCode}",
                                ExportTxtFiles = false,
                                CustomExportPath = docDir
                            };

                            // Placeholder codes stand in when the batch or project navigation is
                            // not loaded on the document.
                            var projectCode = doc.Batch?.Project?.Code ?? "PROJECT";
                            var batchCode = doc.Batch?.Code ?? "BATCH";
                            var ocrResults = new List<RenreLin.Ocr.Abstractions.OcrResult>();
                            // OCR results are gathered in the order the repository returned the
                            // pages, with cancellation checked before each page.
                            foreach (var page in pages)
                            {
                                ct.ThrowIfCancellationRequested();
                                var ocr = await _ocrService.GetPageOcrResultAsync(page, default);
                                ocrResults.Add(ocr);
                            }
                            await _exportService.ExportDocumentAsync(doc.Id, fallbackProfile, projectCode, batchCode, docDir, ocrResults, ct);

                            // The file list is rebuilt from whatever the export service wrote into
                            // the folder, whatever names it chose.
                            files = Directory.EnumerateFiles(docDir)
                                .Select(f => Path.GetFileName(f))
                                .Where(f => !string.IsNullOrWhiteSpace(f))
                                .ToList();
                        }
                    }

                    // Only documents that ended up with files count toward docsWithFiles and
                    // totalFiles, but every document still gets a manifest entry, possibly with an
                    // empty file list.
                    if (files.Count > 0)
                    {
                        docsWithFiles++;
                        totalFiles += files.Count;
                    }

                    manifestDocs.Add(new Dictionary<string, object?>
                    {
                        ["code"] = doc.Code,
                        ["title"] = doc.Title,
                        ["documentType"] = doc.DocumentType,
                        ["version"] = version?.VersionNumber,
                        ["files"] = files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
                    });
                }

                // Nothing to package: no zip is written, and the finally block still deletes the
                // staging folder.
                if (totalFiles == 0)
                {
                    return null;
                }

                // documentCount is docsWithFiles, not the number of items. With three items where
                // one has no files, documentCount is 2 while the documents array has 3 entries.
                var manifest = new Dictionary<string, object?>
                {
                    ["generatedAt"] = DateTime.Now,
                    ["documentCount"] = docsWithFiles,
                    ["fileCount"] = totalFiles,
                    ["documents"] = manifestDocs
                };
                // The manifest is written at the staging root, so it sits at the top of the zip
                // next to the document folders.
                var manifestJson = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(Path.Combine(tempRoot, "manifest.json"), manifestJson, ct);

                var zipPath = Path.Combine(exportRoot, $"VHDOC_Export_{stamp}.zip");
                var zipCounter = 1;
                // If the stamped name is taken, suffixes _1, _2 and so on are tried until a free
                // name is found.
                while (File.Exists(zipPath))
                {
                    zipPath = Path.Combine(exportRoot, $"VHDOC_Export_{stamp}_{zipCounter++}.zip");
                }

                // Compression runs on the thread pool so the UI thread stays responsive. The token
                // only stops the work if it is cancelled before the task starts.
                // includeBaseDirectory false puts the document folders and manifest at the archive
                // root.
                await Task.Run(() =>
                {
                    ZipFile.CreateFromDirectory(tempRoot, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
                }, ct);

                return new ExportPackageResult(zipPath, docsWithFiles, totalFiles);
            }
            finally
            {
                // Runs on every exit path, including the early null return and thrown exceptions,
                // so staging folders do not pile up in the temp directory.
                try
                {
                    if (Directory.Exists(tempRoot))
                    {
                        Directory.Delete(tempRoot, recursive: true);
                    }
                }
                catch
                {
                    // Ignore temp cleanup failures.
                }
            }
        }

        /// <summary>
        /// Turns a document code into a folder name that is unique within usedNames. Blank codes
        /// become "Document", each invalid file-name character becomes '_', and the result is cut
        /// to 80 characters. Then _2, _3 and so on are appended until HashSet.Add succeeds, which
        /// also reserves the name. Codes "A/B" and "A:B" both become "A_B", so the second gets
        /// "A_B_2". The suffix is added after truncation, so a returned name can be longer than 80.
        /// </summary>
        private static string MakeUniqueFolderName(string? rawCode, HashSet<string> usedNames)
        {
            var baseName = string.IsNullOrWhiteSpace(rawCode) ? "Document" : rawCode!.Trim();
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                baseName = baseName.Replace(invalid, '_');
            }
            if (baseName.Length > 80)
            {
                baseName = baseName[..80];
            }

            var candidate = baseName;
            var suffix = 2;
            while (!usedNames.Add(candidate))
            {
                candidate = $"{baseName}_{suffix++}";
            }

            return candidate;
        }

        [RelayCommand]
        private async Task DeleteSelectedAsync()
        {
            // Checked rows take priority; the highlighted document is used only when no row is
            // checked.
            var selectedItems = Documents.Where(d => d.IsSelected).ToList();
            if (selectedItems.Count == 0 && SelectedDocument != null) selectedItems.Add(SelectedDocument);

            if (selectedItems.Count == 0) { MessageBox.Show(LocalizationService.Instance["Dv.S073"], LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Information); return; }

            // The confirmation names the document code for a single item and shows the count for
            // several.
            var result = MessageBox.Show(
                selectedItems.Count == 1 ? LocalizationService.Instance.Format("DvI.T044", selectedItems[0].DocumentCode) : LocalizationService.Instance.Format("DvI.T045", selectedItems.Count),
                LocalizationService.Instance["Dv.S084"], MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                IsLoading = true;
                StatusText = LocalizationService.Instance["Dv.S094"];
                try
                {
                    // Deletes one document at a time. If one fails, the earlier ones stay deleted,
                    // the reload is skipped, and the error is reported.
                    foreach (var item in selectedItems)
                    {
                        await _documentRepository.DeleteAsync(item.Document.Id);
                    }
                    StatusText = LocalizationService.Instance.Format("DvI.T046", selectedItems.Count);
                    await LoadDocumentsAsync();
                }
                catch (Exception ex)
                {
                    ExceptionDiagnostics.Log("Xóa tài liệu", ex);
                    StatusText = LocalizationService.Instance.Format("DvI.T047", ExceptionDiagnostics.GetInnermostMessage(ex));
                    MessageBox.Show(LocalizationService.Instance.Format("DvI.T048", ExceptionDiagnostics.GetInnermostMessage(ex)), LocalizationService.Instance["Dv.S038"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }

        [RelayCommand]
        private async Task OpenInProcessingWorkspaceAsync()
        {
            // Opens the selected document in the scan workspace by way of the shared session
            // service.
            if (SelectedDocument == null) return;
            var doc = SelectedDocument.Document;

            // The document's Batch navigation may not be loaded. In that case the batch and its
            // project are queried by BatchId, and if none is found the command does nothing.
            var batch = doc.Batch;
            if (batch is null)
            {
                batch = await _context.Batches.Include(b => b.Project).FirstOrDefaultAsync(b => b.Id == doc.BatchId);
            }

            if (batch != null)
            {
                // The session values are all set before Navigate, so the page reads the project,
                // batch and target document when it is shown.
                _activeSessionService.CurrentProject = batch.Project;
                _activeSessionService.CurrentBatch = batch;
                _activeSessionService.TargetDocumentId = doc.Id;
                _activeSessionService.TargetWorkspaceTab = null;
                _navigationService.Navigate(typeof(ScanWorkspacePage));
            }
        }

        [RelayCommand]
        private async Task PublishDocumentAsync()
        {
            // Publishes the selected document into the repository after a confirmation, then
            // reloads and restores the selection.
            if (SelectedDocument == null) return;

            var result = MessageBox.Show(
                LocalizationService.Instance.Format("DvI.T049", SelectedDocument.DocumentCode),
                LocalizationService.Instance["Dv.S104"], MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            IsLoading = true;
            StatusText = LocalizationService.Instance["Dv.S090"];

            try
            {
                // The Id is captured before the reload, which replaces the items in Documents, so
                // the matching new item can be found afterwards.
                var currentId = SelectedDocument.Document.Id;
                await _repositoryService.PublishDocumentAsync(currentId, LocalizationService.Instance["Dv.S105"], "Hệ thống");
                StatusText = LocalizationService.Instance["Dv.S106"];
                
                SelectedRepoStatusFilter = null; // Clear filter to show all documents
                await LoadDocumentsAsync();

                // Re-select the processed document
                SelectedDocument = Documents.FirstOrDefault(d => d.Document.Id == currentId);
            }
            catch (Exception ex)
            {
                ExceptionDiagnostics.Log("Đưa tài liệu vào kho", ex);
                StatusText = LocalizationService.Instance.Format("DvI.T050", ExceptionDiagnostics.GetInnermostMessage(ex));
                MessageBox.Show(LocalizationService.Instance.Format("DvI.T051", ExceptionDiagnostics.GetInnermostMessage(ex)), LocalizationService.Instance["Dv.S038"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task DownloadVersionFileAsync(object parameter)
        {
            // The bound parameter must be a DocumentVersionFile; anything else is ignored.
            if (parameter is not DocumentVersionFile file) return;

            // Uses the same PDF test as the package export. PDF files need ExportPdf and every
            // other file needs ExportData. On a denied feature, the lock reason is shown both in
            // StatusText and in a warning box.
            var requiredFeature = string.Equals(file.FileType, "PDF", StringComparison.OrdinalIgnoreCase) || file.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                ? "ExportPdf"
                : "ExportData";

            if (!_licenseManager.IsFeatureAllowed(requiredFeature))
            {
                StatusText = _licenseManager.GetFeatureLockReason(requiredFeature);
                MessageBox.Show(StatusText, LocalizationService.Instance["Dv.S012"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = file.FileName,
                Title = LocalizationService.Instance["Dv.S037"]
            };

            if (saveDialog.ShowDialog() == true)
            {
                IsLoading = true;
                StatusText = LocalizationService.Instance.Format("DvI.T067", file.FileName);
                try
                {
                    // FilePath is relative to the configured storage root. A missing source raises
                    // FileNotFoundException, which is handled like any other copy failure.
                    var sourcePath = System.IO.Path.Combine(await _settingsService.GetDefaultStoragePathAsync(), file.FilePath);
                    if (!System.IO.File.Exists(sourcePath))
                    {
                        throw new System.IO.FileNotFoundException("Không tìm thấy tệp gốc trên máy lưu trữ.");
                    }

                    // Overwrite is allowed because the user has already picked this destination in
                    // the save dialog.
                    System.IO.File.Copy(sourcePath, saveDialog.FileName, true);
                    StatusText = LocalizationService.Instance.Format("DvI.T068", saveDialog.FileName);
                }
                catch (Exception ex)
                {
                    ExceptionDiagnostics.Log("Tải về tệp phiên bản", ex);
                    MessageBox.Show(LocalizationService.Instance.Format("DvI.T069", ExceptionDiagnostics.GetInnermostMessage(ex)), 
                        LocalizationService.Instance["Dv.S038"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }

        [RelayCommand]
        private async Task DownloadOriginalsAsync()
        {
            // The licence check comes before the selection check, so a locked feature is reported
            // even when nothing is selected.
            if (!_licenseManager.IsFeatureAllowed("ExportPdf"))
            {
                StatusText = _licenseManager.GetFeatureLockReason("ExportPdf");
                MessageBox.Show(StatusText, LocalizationService.Instance["Dv.S012"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (SelectedDocument == null) return;

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"{SelectedDocument.DocumentCode}_originals.zip",
                Filter = "Zip Files (*.zip)|*.zip",
                Title = LocalizationService.Instance["Dv.S060"]
            };

            if (saveDialog.ShowDialog() == true)
            {
                IsLoading = true;
                StatusText = LocalizationService.Instance["Dv.S096"];
                try
                {
                    // The repository service builds the archive of the document's original pages
                    // at the chosen path.
                    await _repositoryService.ZipOriginalPagesAsync(SelectedDocument.Document.Id, saveDialog.FileName);
                    StatusText = LocalizationService.Instance.Format("DvI.T070", saveDialog.FileName);
                }
                catch (Exception ex)
                {
                    ExceptionDiagnostics.Log("Đóng gói tệp phiên bản", ex);
                    MessageBox.Show(LocalizationService.Instance.Format("DvI.T071", ExceptionDiagnostics.GetInnermostMessage(ex)), 
                        LocalizationService.Instance["Dv.S038"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }

        [RelayCommand]
        private async Task UploadVersionFileAsync()
        {
            // Adds one chosen file as a new version of the selected document.
            if (SelectedDocument == null) return;
            var doc = SelectedDocument.Document;

            // Only a document already in the repository, with RepositoryStatus other than None,
            // can take a new version, and a non-blank version comment is required.
            if (doc.RepositoryStatus == RenreLin.Domain.Enums.RepositoryStatus.None)
            {
                MessageBox.Show(LocalizationService.Instance["Dv.S055"], LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(NewVersionComment))
            {
                MessageBox.Show(LocalizationService.Instance["Dv.S078"], LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var openDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = LocalizationService.Instance["Dv.S011"],
                Filter = LocalizationService.Instance["Dv.S064"]
            };

            if (openDialog.ShowDialog() == true)
            {
                IsLoading = true;
                StatusText = LocalizationService.Instance["Dv.S093"];
                try
                {
                    var fileName = System.IO.Path.GetFileName(openDialog.FileName);
                    // The extension is lowercased, so ".PDF" also maps to "PDF". .doc and .docx
                    // map to "Word", and anything else is stored as "Attachment".
                    var ext = System.IO.Path.GetExtension(openDialog.FileName).ToLowerInvariant();
                    var typeNode = ext switch
                    {
                        ".pdf" => "PDF",
                        ".docx" or ".doc" => "Word",
                        _ => "Attachment"
                    };

                    // The service takes a list of files; this command always passes one entry made
                    // of the display name, the full source path and the type.
                    var files = new List<(string fileName, string sourcePath, string typeNode)>
                    {
                        (fileName, openDialog.FileName, typeNode)
                    };

                    await _repositoryService.CreateNewVersionAsync(doc.Id, NewVersionComment!, LocalizationService.Instance["Dv.S046"], null, files);
                    StatusText = LocalizationService.Instance["Dv.S058"];

                    // Reload
                    await LoadDocumentsAsync();
                    // doc is the instance from before the reload; its Id is used to find the new
                    // list item.
                    var currentId = doc.Id;
                    SelectedDocument = Documents.FirstOrDefault(d => d.Document.Id == currentId);
                }
                catch (Exception ex)
                {
                    ExceptionDiagnostics.Log("Tải lên tệp phiên bản", ex);
                    MessageBox.Show(LocalizationService.Instance.Format("DvI.T072", ExceptionDiagnostics.GetInnermostMessage(ex)), 
                        LocalizationService.Instance["Dv.S038"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }

        [RelayCommand]
        private async Task RestoreVersionAsync(object parameter)
        {
            // The parameter must be a DocumentVersion and a document must be selected; otherwise
            // the command returns without prompting.
            if (parameter is not DocumentVersion version) return;
            if (SelectedDocument == null) return;

            var result = MessageBox.Show(LocalizationService.Instance.Format("DvI.T073", version.VersionNumber),
                                         LocalizationService.Instance["Dv.S025"], MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                IsLoading = true;
                StatusText = LocalizationService.Instance.Format("DvI.T074", version.VersionNumber);

                try
                {
                    // As in publishing, the Id is captured first so the restored document can be
                    // reselected after Documents is rebuilt.
                    var currentId = SelectedDocument.Document.Id;
                    await _repositoryService.RestoreVersionAsync(currentId, version.Id, LocalizationService.Instance["Dv.S046"]);
                    StatusText = LocalizationService.Instance.Format("DvI.T075", version.VersionNumber);

                    await LoadDocumentsAsync();
                    SelectedDocument = Documents.FirstOrDefault(d => d.Document.Id == currentId);
                }
                catch (Exception ex)
                {
                    ExceptionDiagnostics.Log(LocalizationService.Instance["Dv.S025"], ex);
                    MessageBox.Show(LocalizationService.Instance.Format("DvI.T076", ExceptionDiagnostics.GetInnermostMessage(ex)), LocalizationService.Instance["Dv.S038"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }
    }
}
