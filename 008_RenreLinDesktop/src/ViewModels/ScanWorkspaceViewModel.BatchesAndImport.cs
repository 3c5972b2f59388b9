/*
 * Loads a project's batches into the workspace and restores which batch is selected, builds the
 * editable metadata fields for a document from a chosen template plus its saved values, and
 * imports an image file as a new page. Batch loading relies on SelectedBatch's change handler to
 * load pages, and calls LoadPagesAsync directly only when no change notification would fire. Page
 * import saves the page row and returns its view model at once, then copies the file into storage,
 * makes a thumbnail and saves the new paths on a background task. The guard flags
 * _isSwitchingProjectBatches and _isSynchronizingTemplate mute property-change side effects during
 * these bulk updates.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RenreLin.Application.Services;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    public async Task LoadBatchesAsync(Guid projectId)
    {
        // The fetch completes before any UI state is touched; when SelectedProject is null the
        // check below lets the result through.
        var batches = await _batchService.GetBatchesByProjectAsync(projectId);
        
        // Only update the UI if the user is still on this project
        if (SelectedProject != null && SelectedProject.Id != projectId) return;

        // Pick the right restore target:
        //  1. Prefer the batch that was active before the project switch
        //  2. Fall back to the first batch in the new project
        Batch? restoreBatch = null;
        if (_activeSessionService.CurrentBatch != null &&
            _activeSessionService.CurrentProject?.Id == projectId)
        {
            // The session's batch is reused only when the session project is projectId and that
            // batch id is still in the fetched list; otherwise the next line takes the first
            // batch, or null for an empty list.
            restoreBatch = batches.FirstOrDefault(b => b.Id == _activeSessionService.CurrentBatch.Id);
        }
        restoreBatch ??= batches.FirstOrDefault();

        // Suppress SelectedBatch side-effects while we bulk-replace the collection,
        // because SelectedBatch will be set explicitly after with proper page loading.
        _isSwitchingProjectBatches = true;
        try
        {
            // The collection is replaced, not mutated, and the flag is reset in finally so an
            // exception here cannot leave SelectedBatch handling muted.
            Batches = new ObservableCollection<Batch>(batches);
        }
        finally
        {
            _isSwitchingProjectBatches = false;
        }

        if (restoreBatch != null)
        {
            // Always re-assert the active batch in the session
            _activeSessionService.CurrentBatch = restoreBatch;

            if (SelectedBatch != restoreBatch)
            {
                // SelectedBatch was null or a different batch — let the normal
                // property-change notification fire LoadPagesAsync via OnSelectedBatchChanged.
                SelectedBatch = restoreBatch;
            }
            else
            {
                // SelectedBatch already equals restoreBatch (same object reference),
                // so no PropertyChanged notification will fire. We must load pages explicitly
                // for the newly-loaded project's batches.
                await LoadPagesAsync(restoreBatch.Id);
            }
        }
        else
        {
            // Project has no batches — clear session and deselect
            _activeSessionService.CurrentBatch = null;

            if (SelectedBatch != null)
            {
                SelectedBatch = null;
            }
            else
            {
                // Nothing was selected and nothing is now, so no change notification fires;
                // LoadPagesAsync is called directly with Guid.Empty instead.
                await LoadPagesAsync(Guid.Empty);
            }
        }
    }
    /// <summary>
    /// Clears the fields and validation state, loads the template list once if it is empty, picks a
    /// template by priority, then builds one field per template field with the document's saved
    /// value. The chain is exclusive: a document with a DocumentType that no template matches gets
    /// null here, priorities 3 and 4 are skipped, and rendering falls back to the current
    /// SelectedMetadataTemplate.
    /// </summary>
    public async Task RefreshMetadataTemplatesAsync(Document doc, MetadataTemplate? targetTemplate = null)
    {
        // The id is captured so that, after the awaits below, the result can be dropped if a
        // different document has since been selected.
        var docId = doc.Id;
        MetadataFields.Clear();
        ValidationErrors.Clear();
        HasValidationErrors = false;

        if (MetadataTemplates.Count == 0)
        {
            try
            {
                // A fresh DI scope gives a short-lived service; if the load throws,
                // MetadataTemplates stays empty and every priority below yields null.
                using var scope = _scopeFactory.CreateScope();
                var metadataService = scope.ServiceProvider.GetRequiredService<RenreLin.Application.Services.MetadataService>();
                var fetched = await metadataService.GetAllTemplatesWithFieldsAsync();
                MetadataTemplates = new ObservableCollection<MetadataTemplate>(fetched);
            }
            catch { }
        }

        MetadataTemplate? matchedTemplate = null;

        // Priority 1: Explicit targetTemplate from parameter, verified still exists
        if (targetTemplate != null && MetadataTemplates.Any(t => t.Id == targetTemplate.Id))
        {
            matchedTemplate = targetTemplate;
        }
        // Priority 2: Document's saved DocumentType
        else if (!string.IsNullOrEmpty(doc.DocumentType))
        {
            matchedTemplate = MetadataTemplates.FirstOrDefault(t => t.DocumentType == doc.DocumentType);
        }
        // Priority 3: Profile default template
        else if (SelectedScanProfile?.MetadataTemplate != null)
        {
            matchedTemplate = MetadataTemplates.FirstOrDefault(t => t.Id == SelectedScanProfile.MetadataTemplate.Id);
        }
        // Priority 4: First available template
        else
        {
            matchedTemplate = MetadataTemplates.FirstOrDefault();
        }

        if (matchedTemplate != null && SelectedMetadataTemplate?.Id != matchedTemplate.Id)
        {
            // The flag lets the SelectedMetadataTemplate change handler tell this sync apart from
            // a user's choice; finally resets it even if a handler throws.
            _isSynchronizingTemplate = true;
            try { SelectedMetadataTemplate = matchedTemplate; }
            finally { _isSynchronizingTemplate = false; }
        }

        // Use the template we just set (or the already-set SelectedMetadataTemplate)
        var templateToRender = matchedTemplate ?? SelectedMetadataTemplate;
        if (templateToRender == null) return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var valueRepo = scope.ServiceProvider.GetRequiredService<IDocumentMetadataValueRepository>();

            var metaValues = await valueRepo.GetByDocumentIdAsync(docId);

            // The user may have moved on during the await; returning here leaves the already
            // cleared field list empty rather than showing another document's values.
            if (SelectedDocument?.Id != docId) return;

            var savedValues = new Dictionary<Guid, string>();
            // Indexer assignment means a repeated FieldDefinitionId keeps the last value instead
            // of throwing.
            foreach (var mv in metaValues) savedValues[mv.FieldDefinitionId] = mv.Value;

            foreach (var field in templateToRender.Fields.OrderBy(f => f.SortOrder))
            {
                // A field with no saved value gets a null val.
                savedValues.TryGetValue(field.Id, out var val);
                var dyn = new DynamicMetadataField(field, val);
                // Every field routes edits to MetadataInput_ValueChanged.
                dyn.ValueChanged += (s, e) => MetadataInput_ValueChanged();
                MetadataFields.Add(dyn);
            }
            UpdateMetadataVisualBadges();
        }
        catch { }
    }
    /// <summary>
    /// Returns null when no project or batch is selected, or when the synchronous part throws, in
    /// which case StatusText shows the message. The page goes to targetDoc if given, else the
    /// selected document if it belongs to the batch, else the batch document with the highest
    /// SortOrder, else a newly created document.
    /// </summary>
    private async Task<PageViewModel?> ImportAndCreatePageAsync(
        string originalFilePath,
        bool selectPage,
        bool preserveOriginal,
        int width,
        int height,
        string originalFileName,
        Document? targetDoc,
        int dpi,
        System.Threading.CancellationToken ct)
    {
        if (SelectedProject == null || SelectedBatch == null) return null;

        try
        {
            Document scanDoc;
            if (targetDoc != null)
            {
                scanDoc = targetDoc;
            }
            else
            {
                var existingDocs = await _documentRepository.GetByBatchIdAsync(SelectedBatch.Id);
                if (SelectedDocument != null && existingDocs.Any(d => d.Id == SelectedDocument.Id))
                {
                    scanDoc = existingDocs.First(d => d.Id == SelectedDocument.Id);
                }
                else
                {
                    // Ascending order then last gives the largest SortOrder: for documents with 1,
                    // 3 and 2 this picks 3.
                    scanDoc = existingDocs.OrderBy(d => d.SortOrder).LastOrDefault();
                    if (scanDoc == null)
                    {
                        // The code combines DOC_, the date in yyyyMMdd form, the batch code and
                        // the first six hex characters of a new GUID.
                        scanDoc = new Document
                        {
                            Code = $"DOC_{DateTime.Now:yyyyMMdd}_{SelectedBatch.Code}_{Guid.NewGuid().ToString("N").Substring(0, 6)}",
                            BatchId = SelectedBatch.Id,
                            Title = RenreLin.Application.Services.LocalizationService.Instance["Scv.S107"],
                            DocumentType = SelectedScanProfile?.MetadataTemplate != null
                                ? SelectedScanProfile.MetadataTemplate.DocumentType
                                : "CCCD"
                        };
                        scanDoc = await _documentRepository.AddAsync(scanDoc);
                    }
                }
            }

            int maxPage = await _pageRepository.GetMaxPageNumberAsync(scanDoc.Id);
            // Page numbers are per document: a current maximum of 4 makes this page 5.
            int nextPageNumber = maxPage + 1;

            var actualColorMode = SelectedScanProfile?.ColorMode ?? ColorMode.Color;
            // With preserveOriginal the colour mode is read from the image on a thread-pool
            // thread; ct can cancel it before it starts. Otherwise the profile's mode, or Color,
            // is used.
            if (preserveOriginal)
            {
                // Run image analysis on background thread
                actualColorMode = await Task.Run(() =>
                {
                    return RenreLin.Imaging.ImageColorModeDetector.Detect(originalFilePath);
                }, ct);
            }

            // Dpi falls back from the argument when it is not positive to the profile resolution,
            // then to 300; ThumbnailPath starts as the original file until the background task
            // replaces it.
            var page = new RenreLin.Domain.Entities.Page
            {
                DocumentId = scanDoc.Id,
                PageNumber = nextPageNumber,
                OriginalFilePath = originalFilePath,
                ProcessedFilePath = null,
                ThumbnailPath = originalFilePath,
                Width = width,
                Height = height,
                Dpi = dpi > 0 ? dpi : SelectedScanProfile?.Resolution ?? 300,
                ColorMode = actualColorMode,
                QcStatus = QcStatus.Pending,
                // Resolve naming mode BEFORE IDCellPhotoHelper.ApplyNamingMode below —
                // otherwise it reads the model/template default and overrides whatever
                // the operator (or Card Editor) had just assigned to this page.
                NamingMode = ResolveNamingModeForNewPage()
            };

            // The saved entity is kept because its Id is used below for the background work and
            // the storage file name.
            page = await _pageRepository.AddAsync(page);

            // Auto-classify the page type from file-name prefix (CCCD_/HC_/PP_) so
            // imported files and scanned pages get a meaningful type chip too.
            // Idempotent: never overrides types the user explicitly chose.
            var pageVm = new PageViewModel(page);

            var dispatcher = System.Windows.Application.Current.Dispatcher;
            bool batchActualPagesChanged = false;

            // Invoke is synchronous, so batchActualPagesChanged is set before it is read after
            // this call.
            dispatcher.Invoke(() =>
            {
                var detected = page.DetectedPageType;
                if (detected == DetectedPageType.Unknown && pageVm.PageType == PageType.Unknown)
                {
                    var (detectedName, _) = pageVm.PageInfoViewModel.DetectPageTypeFromFileName();
                    page.DetectedPageType = detectedName;
                    pageVm.RefreshDetectedTypeName();
                }
                else if (detected != DetectedPageType.Unknown && pageVm.PageType == PageType.Unknown)
                {
                    // The cast through int maps DetectedPageType to PageType by numeric value.
                    pageVm.PageType = (PageType)(int)detected;
                }

                if (pageVm.PageType != PageType.Unknown)
                {
                    page.PageType = (PageType)(int)pageVm.PageType;
                }

                // Update batch's ActualPages count if this is a new page number
                if (SelectedBatch != null && nextPageNumber > SelectedBatch.ActualPages)
                {
                    // ActualPages only grows: with ActualPages 3, page number 5 sets it to 5,
                    // while page number 2 leaves it at 3.
                    SelectedBatch.ActualPages = nextPageNumber;
                    batchActualPagesChanged = true;
                }
            });

            // Update Document in database
            try
            {
                // Exceptions from these updates are caught so the already saved page is still
                // returned.
                await _documentRepository.UpdateAsync(scanDoc);
                if (batchActualPagesChanged && SelectedBatch != null)
                {
                    await _batchService.UpdateBatchAsync(SelectedBatch);
                }
            }
            catch (Exception)
            {
            }

            // Folder decides route (PP_ → CoverPages/, else → Documents/ or override).
            var targetRoot = (!string.IsNullOrEmpty(SelectedScanProfile?.StoragePath)
                              && Directory.Exists(SelectedScanProfile.StoragePath))
                ? SelectedScanProfile.StoragePath
                : SelectedProject.StoragePath!;

            // Values are captured now so the background task uses the batch and page of this
            // import, not whatever is selected later.
            var bCode = SelectedBatch.Code;
            var pId = page.Id;
            // The linked source cancels when either the emergency token or the caller's token
            // cancels.
            var linkedImportPageCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(_emergencyCts.Token, ct);
            // Fire and forget - do not block UI selection!
            _ = Task.Run(async () =>
            {
                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    var sp = scope.ServiceProvider;

                    // The 8-second timeout joins the import tokens; combinedCts is used only by
                    // the thumbnail downscale.
                    using var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
                    using var combinedCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(linkedImportPageCts.Token, timeoutCts.Token);

                    var pageForBg = await sp.GetRequiredService<IPageRepository>().GetByIdAsync(pId);
                    // The page is re-read in a new scope, and the work is skipped if it was
                    // deleted or already given a processed file in the meantime.
                    if (pageForBg == null || pageForBg.IsDeleted || pageForBg.ProcessedFilePath != null)
                        return;

                    var fileService = sp.GetRequiredService<IStorageService>();
                    string docType = scanDoc.DocumentType ?? "CCCD";
                    // Each project code argument takes ProjectCode when it is non-empty, else
                    // Code, else "PRJ"; the legacy argument prefers ProjectLegacyCode instead.
                    var dto = fileService.CopyOriginalToStorage(
                        originalFilePath, 
                        !string.IsNullOrEmpty(SelectedProject?.ProjectCode) ? SelectedProject.ProjectCode! : SelectedProject?.Code ?? "PRJ", 
                        !string.IsNullOrEmpty(SelectedProject?.ProjectCode) ? SelectedProject.ProjectCode! : SelectedProject?.Code ?? "PRJ", 
                        !string.IsNullOrEmpty(SelectedProject?.ProjectLegacyCode) ? SelectedProject.ProjectLegacyCode! : SelectedProject?.Code ?? "PRJ", 
                        bCode, 
                        docType, 
                        pId,
                        targetRoot);

                    if (pageForBg == null || pageForBg.IsDeleted)
                        return;

                    // The storage-relative path is written both to the entity held by the view
                    // model and to the re-read entity that gets saved.
                    page.OriginalFilePath = pageForBg.OriginalFilePath = dto.RelativePath;

                    try
                    {
                        var thumbDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "thumbnails");
                        Directory.CreateDirectory(thumbDir);
                        var thumbName = $"{pId}_thumb.jpg";
                        var thumbAbsPath = Path.Combine(thumbDir, thumbName);
                        // Separators are normalised to '/', giving
                        // data/thumbnails/{pageId}_thumb.jpg under the application base directory.
                        var thumbRelPath = Path.Combine("data", "thumbnails", thumbName).Replace(Path.DirectorySeparatorChar, '/');

                        await ImageProcessingService.DownscaleImageAsync(originalFilePath, thumbAbsPath, 450, 75, combinedCts.Token);
                        page.ThumbnailPath = pageForBg.ThumbnailPath = thumbRelPath;
                    }
                    catch
                    {
                        // Any failure, including the timeout or a cancellation, leaves the page
                        // with no thumbnail path rather than a stale one.
                        page.ThumbnailPath = pageForBg.ThumbnailPath = null;
                    }

                    // Only the re-read entity is persisted; the in-memory page gets the same paths
                    // through the assignments above.
                    await sp.GetRequiredService<IPageRepository>().UpdateAsync(pageForBg);

                    if (!preserveOriginal)
                    {
                        // When the original is not preserved, the view model's size and image are
                        // set on the UI thread from the incoming file path.
                        dispatcher.Invoke(() =>
                        {
                            if (pageVm?.ImageViewModel != null)
                            {
                                pageVm.ImageViewModel.PageWidth = width;
                                pageVm.ImageViewModel.PageHeight = height;
                                pageVm.ImageViewModel.LoadImage(originalFilePath);
                            }
                        });

                        if (System.IO.File.Exists(originalFilePath) && dispatcher.CheckAccess())
                        {
                            try { System.IO.File.Delete(originalFilePath); } catch { }
                        }

                        try { linkedImportPageCts.Dispose(); } catch { }
                    }

                    try { timeoutCts.Dispose(); } catch { }
                }
                catch (Exception)
                {
                }
            });

            // Returned before the background task finishes, so its file and thumbnail paths may
            // still change afterwards.
            return pageVm;
        }
        catch (Exception ex)
        {
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("ScvI.T020", new object[] { ex.Message });
            return null;
        }
    }
}

internal static class StorageServiceCopyExtensions
{
    /// <summary>Chép ảnh gốc vào thư mục originals của lô; RelativePath tính từ thư mục lưu trữ dự án.</summary>
    public static (string FullPath, string RelativePath) CopyOriginalToStorage(this IStorageService storage, string sourcePath,
        string projectCode, string projectFolderCode, string projectLegacyCode, string batchCode, string docType, Guid pageId, string storageRoot)
    {
        // The originals folder is created if missing, so the first copy into a new batch works.
        var dir = storage.GetOriginalsPath(storageRoot, batchCode);
        Directory.CreateDirectory(dir);
        // The file is named from the document type and page id plus the source extension, so each
        // page maps to one file.
        var fullPath = Path.Combine(dir, $"{docType}_{pageId}{Path.GetExtension(sourcePath)}");
        // Overwrite is on, so copying the same page again replaces the earlier file.
        File.Copy(sourcePath, fullPath, true);
        // The relative path is measured from storageRoot, so it stays valid if that root is moved
        // as a whole.
        return (fullPath, Path.GetRelativePath(storageRoot, fullPath));
    }
}
