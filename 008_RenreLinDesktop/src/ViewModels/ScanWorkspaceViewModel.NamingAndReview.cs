/*
 * Runs the review step of the scan workspace and keeps its page-naming settings. Saving writes the
 * edited OCR text and the metadata values, then marks the document and all its pages approved,
 * both in the database through repositories taken from a fresh DI scope and in the bound UI
 * objects. Approval runs that save, writes the approved status again and then publishes the
 * document. Rejection marks the document and its pages rejected without saving anything. The
 * workspace naming template is loaded from app settings on first read and written back when it
 * changes, with a suppress flag that blocks writes during loading. Page names come from the
 * template, then the best metadata value, then an OCR title, then a sequence pattern.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Ocr.Abstractions;
using RenreLin.Signing.Abstractions;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace RenreLin.ViewModels;



public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Result flag of the most recent SaveOcrAndMetadataAsync run. ApproveDocumentProcessingAsync
    /// reads it after awaiting the save, because the save reports failure only through StatusText
    /// and never throws to its caller.
    /// </summary>
    private bool _ocrMetadataSaveSucceeded;

    /// <summary>
    /// The toolkit generates a SaveOcrAndMetadataCommand from this method. The method also runs as
    /// the first step of approval.
    /// </summary>
    [RelayCommand]
    private async Task SaveOcrAndMetadataAsync()
    {
        // The flag is reset first, so an early return or a caught exception leaves it false for
        // the approval flow.
        _ocrMetadataSaveSucceeded = false;
        // Document and project are captured once, so every later await works on the same pair even
        // if the user changes the selection while the save runs.
        var targetDocument = SelectedDocument;
        var targetProject = SelectedProject;

        if (targetDocument == null || targetProject == null)
        {
            StatusText = RenreLin.Application.Services.LocalizationService.Instance["ocrproc.S001"];
            return;
        }

        IsSavingMetadata = true;
        StatusText = RenreLin.Application.Services.LocalizationService.Instance["ocrproc.S015"];
        try
        {
            // Save OCR result if editing a page
            var targetPage = SelectedPage;
            // OCR is written only when a page is selected and the editor text is not blank. Blank
            // text leaves the stored OCR result untouched instead of clearing it.
            if (targetPage != null && !string.IsNullOrWhiteSpace(OcrResultText))
            {
                OcrResult? ocrResult = null;
                // The in-memory cache is checked first to avoid a service round trip. A null
                // result from the service is replaced below by an empty successful result, so the
                // edited text always has a target to go into.
                if (TryGetFromOcrCache(targetPage.Id, out var cachedResult))
                {
                    ocrResult = cachedResult;
                }
                else
                {
                    ocrResult = await _ocrService.GetPageOcrResultAsync(targetPage.Page);
                }
                
                if (ocrResult == null)
                {
                    ocrResult = new OcrResult { Success = true };
                }

                UpdateOcrResultFromText(ocrResult!, OcrResultText);
                // The cache is refreshed before the service save, so the preview and later edits
                // see the new text even if the save then throws.
                AddToOcrCache(targetPage.Id, ocrResult!);
                await _ocrService.SavePageOcrResultAsync(targetPage.Page, ocrResult!, targetProject.Code, targetDocument.Code);
            }

            // The map is keyed by field definition Id. If two fields share a definition, the later
            // one overwrites the earlier value.
            var fieldValues = new Dictionary<Guid, string>();
            foreach (var field in MetadataFields)
            {
                fieldValues[field.Definition.Id] = field.Value;
            }

            await _metadataService.SaveMetadataValuesAsync(targetDocument.Id, fieldValues);

            // The in-memory document is marked approved before the database write, so if a later
            // step throws, the UI object stays approved while the catch reports the error.
            targetDocument.ProcessingStatus = ProcessingStatus.Approved;
            targetDocument.QcStatus = QcStatus.Approved;

            // Persist to database in a scoped context to avoid DbContext concurrency exceptions
            using (var scope = _scopeFactory.CreateScope())
            {
                var docRepo = scope.ServiceProvider.GetRequiredService<IDocumentRepository>();
                var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();

                // Mark all pages accepted
                var dbPages = await pageRepo.GetByDocumentIdAsync(targetDocument.Id);
                // Every page of the document is approved, not just the edited one. The bulk update
                // is skipped when the document has no pages.
                foreach (var page in dbPages)
                {
                    page.QcStatus = QcStatus.Approved;
                }

                if (dbPages.Count > 0)
                {
                    await pageRepo.UpdateRangeAsync(dbPages);
                }

                // The document is read again inside this scope and updated there. If it no longer
                // exists, only the pages are updated and no error is raised.
                var dbDocument = await docRepo.GetByIdAsync(targetDocument.Id);
                if (dbDocument != null)
                {
                    dbDocument.ProcessingStatus = ProcessingStatus.Approved;
                    dbDocument.QcStatus = QcStatus.Approved;
                    await docRepo.UpdateAsync(dbDocument);
                }
            }

            // Refresh in-memory UI state to match approved status immediately (but don't trigger OCR)
            if (SelectedDocument == null)
            {
                // Restores the captured document only when the selection was cleared during the
                // awaits. A different selection is left as it is.
                SelectedDocument = targetDocument;
            }
            if (this.SelectedDocumentNode != null)
            {
                // The tree node's pages are updated by hand to match the database, and
                // RefreshDocument redraws the node without reloading it.
                foreach (var page in this.SelectedDocumentNode.Pages)
                {
                    page.QcStatus = QcStatus.Approved;
                }
                this.SelectedDocumentNode.RefreshDocument();
            }

            OnPropertyChanged(nameof(SelectedDocument));
            NotifySelectedDocumentPagesChanged();
            UpdateStatistics();

            // Success is set only after every database and UI step has finished.
            _ocrMetadataSaveSucceeded = true;
            StatusText = RenreLin.Application.Services.LocalizationService.Instance["ocrproc.S008"];
        }
        catch (Exception ex)
        {
            // Any failure, from OCR, metadata or either repository, ends up here. The exception
            // message goes into the status text and the success flag stays false.
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("ocrpI.T016", ex.Message);
        }
        finally
        {
            // Runs on every path except the early return above, which exits before the busy flag
            // is set.
            IsSavingMetadata = false;
        }
    }

    private void UpdateOcrResultFromText(OcrResult ocrResult, string newText)
    {
        ocrResult.FullText = newText;
        var lines = newText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        var newBlocksLines = new List<OcrLine>();
        
        for (int i = 0; i < lines.Length; i++)
        {
            var lineText = lines[i];
            var line = new OcrLine
            {
                Index = i,
                Text = lineText,
                Confidence = 100.0,
                Words = lineText.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select((w, idx) => new OcrWord
                    {
                        Text = w,
                        Confidence = 100.0,
                        NeedsReview = false
                    })
                    .ToList()
            };
            newBlocksLines.Add(line);
        }

        // Replace all blocks with a single block for simple editing
        ocrResult.Blocks = new List<OcrBlock>
        {
            new OcrBlock
            {
                Index = 0,
                Lines = newBlocksLines
            }
        };
    }

    /// <summary>
    /// Validation problems are shown in a Yes/No box, and the user can approve anyway. With 6
    /// errors, the box lists the first 4 as bullets and passes the remaining 2 to the ocrpI.T017
    /// format.
    /// </summary>
    [RelayCommand]
    private async Task ApproveDocumentProcessingAsync()
    {
        if (SelectedDocument == null) return;

        ValidateMetadata();
        if (HasValidationErrors)
        {
            var result = System.Windows.MessageBox.Show(
                RenreLin.Application.Services.LocalizationService.Instance["op2.X01"] +
                string.Join("\n", ValidationErrors.Take(4).Select(e => $" • {e}")) +
                (ValidationErrors.Count > 4 ? RenreLin.Application.Services.LocalizationService.Instance.Format("ocrpI.T017", ValidationErrors.Count - 4) : "") +
                RenreLin.Application.Services.LocalizationService.Instance["op2.X02"],
                RenreLin.Application.Services.LocalizationService.Instance["ocrproc.S014"],
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            // Any answer other than Yes, including closing the box, cancels approval and leaves
            // the document unchanged.
            if (result != System.Windows.MessageBoxResult.Yes)
            {
                StatusText = RenreLin.Application.Services.LocalizationService.Instance["ocrproc.S020"];
                return;
            }
        }

        try
        {
            // The save already sets the approved status in memory and in the database. If it
            // failed, StatusText already holds its error, so approval stops here without
            // publishing.
            await SaveOcrAndMetadataAsync();
            if (!_ocrMetadataSaveSucceeded) return;

            SelectedDocument.ProcessingStatus = Domain.Enums.ProcessingStatus.Approved;
            SelectedDocument.QcStatus = Domain.Enums.QcStatus.Approved;

            // Persist to database in a scoped context to avoid DbContext concurrency exceptions
            using (var scope = _scopeFactory.CreateScope())
            {
                var docRepo = scope.ServiceProvider.GetRequiredService<IDocumentRepository>();
                var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();

                // Mark all pages as accepted in database
                var dbPages = await pageRepo.GetByDocumentIdAsync(SelectedDocument.Id);
                foreach (var page in dbPages)
                {
                    page.QcStatus = QcStatus.Approved;
                }
                if (dbPages.Count > 0)
                {
                    await pageRepo.UpdateRangeAsync(dbPages);
                }

                var dbDocument = await docRepo.GetByIdAsync(SelectedDocument.Id);
                if (dbDocument != null)
                {
                    dbDocument.ProcessingStatus = ProcessingStatus.Approved;
                    dbDocument.QcStatus = QcStatus.Approved;
                    await docRepo.UpdateAsync(dbDocument);
                }

                // Besides the node refresh, approval also updates the QC panel and the
                // flagged-pages list, which the plain save does not.
                if (this.SelectedDocumentNode != null)
                {
                    foreach (var page in this.SelectedDocumentNode.Pages)
                    {
                        page.QcStatus = QcStatus.Approved;
                    }
                    this.SelectedDocumentNode.RefreshDocument();
                }

                OnPropertyChanged(nameof(SelectedDocument));
                NotifySelectedDocumentPagesChanged();
                UpdateStatistics();
                UpdateQcPanelForSelectedPage();
                UpdateQcFlaggedPagesList();

                // Publishing has its own try, so a publish failure keeps the approval already
                // written and only reports the publish error. RepositoryStatus is set to Published
                // only after the publish call returns.
                var repositoryService = scope.ServiceProvider.GetRequiredService<RepositoryService>();
                try
                {
                    await repositoryService.PublishDocumentAsync(SelectedDocument.Id, RenreLin.Application.Services.LocalizationService.Instance["ocrproc.S011"], "Hệ thống");
                    SelectedDocument.RepositoryStatus = Domain.Enums.RepositoryStatus.Published;
                    StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("ocrpI.T018", SelectedDocument.Title);
                }
                catch (Exception publishEx)
                {
                    StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("ocrpI.T019", publishEx.Message);
                }
            }
        }
        catch (Exception ex)
        {
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("ocrpI.T020", ex.Message);
        }
    }

    /// <summary>
    /// Rejection does not save OCR or metadata. It puts the document back to PendingQC with a
    /// rejected QC status and rejects every page, in the database and in the tree node.
    /// </summary>
    [RelayCommand]
    private async Task RejectDocumentProcessingAsync()
    {
        if (SelectedDocument == null) return;

        try
        {
            SelectedDocument.ProcessingStatus = Domain.Enums.ProcessingStatus.PendingQC;
            SelectedDocument.QcStatus = Domain.Enums.QcStatus.Rejected;

            // Persist to database in a scoped context to avoid DbContext concurrency exceptions
            using (var scope = _scopeFactory.CreateScope())
            {
                var docRepo = scope.ServiceProvider.GetRequiredService<IDocumentRepository>();
                var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();

                // Mark all pages as rejected in database
                var dbPages = await pageRepo.GetByDocumentIdAsync(SelectedDocument.Id);
                foreach (var page in dbPages)
                {
                    page.QcStatus = QcStatus.Rejected;
                }
                if (dbPages.Count > 0)
                {
                    await pageRepo.UpdateRangeAsync(dbPages);
                }

                var dbDocument = await docRepo.GetByIdAsync(SelectedDocument.Id);
                if (dbDocument != null)
                {
                    dbDocument.ProcessingStatus = ProcessingStatus.PendingQC;
                    dbDocument.QcStatus = QcStatus.Rejected;
                    await docRepo.UpdateAsync(dbDocument);
                }

                if (this.SelectedDocumentNode != null)
                {
                    foreach (var page in this.SelectedDocumentNode.Pages)
                    {
                        page.QcStatus = QcStatus.Rejected;
                    }
                    this.SelectedDocumentNode.RefreshDocument();
                }

                OnPropertyChanged(nameof(SelectedDocument));
                NotifySelectedDocumentPagesChanged();
                UpdateStatistics();
                UpdateQcPanelForSelectedPage();
                UpdateQcFlaggedPagesList();
            }

            // The success message is set only after the scope has been disposed and all updates
            // have finished. Any exception skips it and goes to the catch below.
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("ocrpI.T021", SelectedDocument.Title);
        }
        catch (Exception ex)
        {
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("ocrpI.T022", ex.Message);
        }
    }
    #region Page naming template + page-naming mode

    // ---------------------------------------------------------------
    // Inline Toolbar / Template UI Support
    // ---------------------------------------------------------------
    
    public string WorkspaceNamingTemplate
    {
        // The first read starts a background load from settings and returns the current backing
        // value at once. The saved value arrives later through the change notifications raised by
        // the load. The loaded flag is set before the load starts, so repeated reads do not start
        // more loads.
        get
        {
            if (!_namingTemplateLoaded)
            {
                _namingTemplateLoaded = true;
                _ = LoadNamingTemplateAsync();
            }
            return _workspaceNamingTemplate;
        }
        set
        {
            // Null is stored as an empty string. Assigning the same value returns early, with no
            // notifications and no settings write.
            var newValue = value ?? string.Empty;
            if (_workspaceNamingTemplate == newValue)
            {
                return;
            }

            _workspaceNamingTemplate = newValue;
            // The preview, the has-template flag and the effective template all come from this
            // field, so each of them is notified as well.
            OnPropertyChanged(nameof(WorkspaceNamingTemplate));
            OnPropertyChanged(nameof(NamingTemplatePreviewText));
            OnPropertyChanged(nameof(HasNamingTemplate));
            OnPropertyChanged(nameof(EffectiveNamingTemplateText));

            // While a load is in progress, the flag stops values read from settings from being
            // written straight back.
            if (_suppressNamingTemplatePersist)
            {
                return;
            }

            // The write is not awaited. A failure is absorbed inside PersistNamingTemplateAsync,
            // so the property change itself never fails.
            _ = PersistNamingTemplateAsync(newValue);
        }
    }

    /// <summary>
    /// True when the user has typed a custom workspace naming template.
    /// Toggles the wrap-panel UI between the blank state and the collapsed/expanded states.
    /// </summary>
    public bool HasNamingTemplate => !string.IsNullOrWhiteSpace(_workspaceNamingTemplate);

    /// <summary>
    /// The effective template used when generating new page names.
    /// If the user has not typed a template, we fall back to the built-in
    /// pattern tied to <see cref="WorkspaceNamingModeOption"/>.
    /// </summary>
    public string EffectiveNamingTemplateText
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_workspaceNamingTemplate))
            {
                return _workspaceNamingTemplate;
            }

            // With no selected mode option this falls back to Sequence, and the fallback template
            // is passed for the case where the resolver finds none.
            return PageNamingService.ResolveTemplateForMode(
                WorkspaceNamingModeOption?.Mode ?? PageNamingMode.Sequence,
                template: null,
                fallbackTemplate: "Trang {seq}");
        }
    }

    /// <summary>
    /// Live preview string for the Page Naming Sequence widget chips.
    /// Renders the effective template against the currently selected page
    /// (if any), otherwise against a sample placeholder context.
    /// </summary>
    public string NamingTemplatePreviewText
    {
        get
        {
            // The preview is rendered against the first page of the selected document, not the
            // selected page. With no document, it uses page number 1 and a sample document code.
            var firstPage = SelectedDocumentPages?.FirstOrDefault();
            var sampleContext = new PageNamingContext
            {
                SequenceNumber = firstPage?.PageNumber ?? 1,
                DocumentCode = SelectedDocument?.Code ?? "HS-2026-001",
                DocumentTitle = SelectedDocument?.Title ?? string.Empty,
                DocumentType = SelectedDocument?.DocumentType ?? string.Empty,
                ProjectCode = SelectedProject?.Code ?? string.Empty,
                BatchCode = SelectedBatch?.Code ?? string.Empty,
                Timestamp = DateTime.Now,
                OcrText = firstPage != null && _ocrResultsCache.TryGetValue(firstPage.Id, out var ocrResult) 
                    ? ocrResult.FullText 
                    : null
            };

            // The timestamp is taken on each read, so time-based tokens show the moment the
            // preview was last evaluated.
            var name = PageNamingService.BuildName(EffectiveNamingTemplateText, sampleContext);
            return PageNamingService.SanitizeFileName(name, "Trang 1");
        }
    }

    /// <summary>
    /// Token catalog used to render the clickable token hints below the template box.
    /// </summary>
    public IReadOnlyList<PageNameTokenInfo> NamingTokens => PageNamingService.AvailableTokens;
    
    // ---------------------------------------------------------------

    private Task LoadSavedNamingTemplateAsync() => LoadNamingTemplateAsync();

    /// <summary>
    /// Hydrates <see cref="WorkspaceNamingTemplate"/> and the selected
    /// <see cref="WorkspaceNamingModeOption"/> from the persisted app-settings rows.
    /// </summary>
    private async Task LoadNamingTemplateAsync()
    {
        // Three keys are read in order: the template, the apply-to-existing-pages flag and the
        // naming mode. Each one is applied only when it is present and valid, so a missing key
        // keeps the current value.
        try
        {
            // While this flag is true, neither the template setter nor
            // NotifyNamingModeDependentProperties writes to settings. Without it, applying the
            // stored mode below could save it back to the store.
            _suppressNamingTemplatePersist = true;
            var savedTemplate = await _appSettingsService.GetValueAsync(NamingTemplateSettingKey);
            if (!string.IsNullOrWhiteSpace(savedTemplate))
            {
                // The backing field is assigned directly, skipping the setter, and the same four
                // notifications are raised here. A blank stored template leaves the current one in
                // place.
                _workspaceNamingTemplate = savedTemplate;
                OnPropertyChanged(nameof(WorkspaceNamingTemplate));
                OnPropertyChanged(nameof(NamingTemplatePreviewText));
                OnPropertyChanged(nameof(HasNamingTemplate));
                OnPropertyChanged(nameof(EffectiveNamingTemplateText));
            }

            var savedBool = await _appSettingsService.GetValueAsync("ApplyNamingToExistingPages");
            if (savedBool != null)
            {
                // Only the exact string "True", which is what bool.ToString produces, turns the
                // option on. Any other stored text, lowercase "true" included, turns it off.
                ApplyNamingModeToExistingPages = savedBool == "True";
            }

            var savedMode = await _appSettingsService.GetValueAsync("WorkspaceNamingMode");
            // The mode is parsed without regard to case. It is applied only when a matching entry
            // exists in PageNamingModes, so an unknown stored mode keeps the current option.
            if (!string.IsNullOrWhiteSpace(savedMode) &&
                Enum.TryParse<PageNamingMode>(savedMode, ignoreCase: true, out var parsedMode))
            {
                var option = PageNamingModes.FirstOrDefault(o => o.Mode == parsedMode);
                if (option != null)
                {
                    WorkspaceNamingModeOption = option;
                }
            }
        }
        catch (Exception)
        {
            // Settings store unavailable (e.g. tests) — fall back to defaults.
        }
        finally
        {
            // Cleared on every path, so a failed load does not block later writes.
            _suppressNamingTemplatePersist = false;
        }
    }

    /// <summary>
    /// Persists the current <see cref="WorkspaceNamingTemplate"/> value.
    /// A null template is stored as an empty row so reads stay deterministic.
    /// </summary>
    private async Task PersistNamingTemplateAsync(string template)
    {
        try
        {
            // The value is already non-null when it comes from the setter. The coalesce also
            // covers direct calls with null.
            await _appSettingsService.SetValueAsync(NamingTemplateSettingKey, template ?? string.Empty);
        }
        catch (Exception)
        {
            // Settings store unavailable (e.g. tests) — skip persist silently.
        }
    }

    /// <summary>
    /// Returns the user's currently selected default page-naming mode
    /// (used by capture/import new-page assignment flows).
    /// </summary>
    public PageNamingMode ResolveNamingModeForNewPage()
    {
        // Uses the same default as the effective template: Sequence when no option is selected.
        return WorkspaceNamingModeOption?.Mode ?? PageNamingMode.Sequence;
    }

    /// <summary>
    /// Latest summarized preview/hint string for the onboarding indicator
    /// (shown next to the Page Naming Template box).
    /// </summary>
    public string NamingModeHintText
    {
        get
        {
            // Each known mode maps to its own localized hint. Any other mode gives an empty
            // string.
            var mode = WorkspaceNamingModeOption?.Mode ?? PageNamingMode.Sequence;
            return mode switch
            {
                PageNamingMode.Sequence =>
                    RenreLin.Application.Services.LocalizationService.Instance["pageorg.S016"],
                PageNamingMode.FromLocalFile =>
                    RenreLin.Application.Services.LocalizationService.Instance["pageorg.S002"],
                PageNamingMode.AutoFromOcr =>
                    RenreLin.Application.Services.LocalizationService.Instance["pageorg.S017"],
                _ => string.Empty
            };
        }
    }

    /// <summary>
    /// The three derived strings are notified first. The mode is then saved to settings, but not
    /// while a settings load or a page load is running and not when no option is selected. The save
    /// call is not awaited.
    /// </summary>
    internal void NotifyNamingModeDependentProperties()
    {
        OnPropertyChanged(nameof(EffectiveNamingTemplateText));
        OnPropertyChanged(nameof(NamingTemplatePreviewText));
        OnPropertyChanged(nameof(NamingModeHintText));
        
        if (!_suppressNamingTemplatePersist && !_isLoadingPages && WorkspaceNamingModeOption != null)
        {
            SaveAppSettingAsync("WorkspaceNamingMode", WorkspaceNamingModeOption.Mode.ToString(), "Scan", "Chế độ đặt tên trang quét");
        }
    }

    #endregion

    #region Auto-name from metadata

    /// <summary>
    /// Composes a naming context using the page, its document and the given metadata fields.
    /// </summary>
    private async Task<PageNamingContext> BuildNamingContextAsync(Page page, Document? doc, string? ocrText, IReadOnlyDictionary<string, string> metadataFields)
    {
        // Project and batch codes come from the current workspace selection, not from the page's
        // own document.
        var projectCode = this.SelectedProject?.Code ?? string.Empty;
        var batchCode = this.SelectedBatch?.Code ?? string.Empty;

        // When the caller passes no document, it is fetched by the page's DocumentId. A failed
        // fetch is ignored, and the document fields of the context become empty strings.
        if (doc == null)
        {
            try
            {
                doc = await _documentRepository.GetByIdAsync(page.DocumentId);
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        return new PageNamingContext
        {
            SequenceNumber = page.PageNumber,
            DocumentCode = doc?.Code ?? string.Empty,
            DocumentTitle = doc?.Title ?? string.Empty,
            DocumentType = doc?.DocumentType ?? string.Empty,
            ProjectCode = projectCode,
            BatchCode = batchCode,
            Timestamp = DateTime.Now,
            MetadataFields = metadataFields,
            OcrText = ocrText
        };
    }

    /// <summary>
    /// Loads the document's metadata values and turns them into a token dictionary keyed by
    /// each <see cref="MetadataFieldDefinition.Name"/>. Also returns the single "best" metadata
    /// value (e.g. Số văn bản / Họ tên / Tiêu đề) as a fallback when no template is configured.
    /// </summary>
    private async Task<(Dictionary<string, string> Fields, string? BestValue)> CollectMetadataAsync(Guid documentId)
    {
        // Keys are compared without regard to case, so a token written in any case matches. Values
        // that produce the same key overwrite each other, and the last one wins.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? bestValue = null;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var valueRepo = scope.ServiceProvider.GetRequiredService<IDocumentMetadataValueRepository>();
            var fieldRepository = scope.ServiceProvider.GetRequiredService<IMetadataFieldDefinitionRepository>();

            var values = await valueRepo.GetByDocumentIdAsync(documentId);
            // With no stored values, definitions are never loaded, and the result is an empty map
            // with no best value.
            if (values.Count == 0)
            {
                return (fields, null);
            }

            var allDefinitions = await fieldRepository.GetAllAsync();
            var defsById = allDefinitions.ToDictionary(f => f.Id);

            string[] priorityOrder =
            [
                "so_van_ban", "so_hieu", "fullname", "ho_ten", "contract_number",
                "employee_id", "identity_card", "tieu_de", "ten_tai_lieu", "ten_van_ban"
            ];

            var bestPriorityIndex = int.MaxValue;
            foreach (var value in values)
            {
                // Blank values and values whose definition is missing are skipped, so they add no
                // key and cannot become the best value.
                if (string.IsNullOrWhiteSpace(value.Value))
                {
                    continue;
                }

                if (!defsById.TryGetValue(value.FieldDefinitionId, out var definition))
                {
                    continue;
                }

                // Use Label or Name as attribute key to support extracted_ prefixed keys
                var displayName = VietnameseTextNormalizer.Normalize(definition.Label ?? definition.Name ?? string.Empty);
                // The key is the normalized Label, or the Name when there is no Label, with spaces
                // turned into underscores. An empty key is not added.
                var primaryKey = displayName
                    .Replace(' ', '_');

                if (primaryKey.Length > 0)
                {
                    fields[primaryKey] = value.Value;
                }

                // Add Name as lowercase key directly if it exists (e.g. extracted_fullname)
                if (!string.IsNullOrWhiteSpace(definition.Name))
                {
                    // The lowercased Name is added as a second key for the same value.
                    var rawKey = definition.Name.ToLowerInvariant();
                    fields[rawKey] = value.Value;
                }

                // Name and Label are joined and normalized, then scanned against the priority list
                // from the top. A lower index wins. For example, if a value matching index 3 is
                // found first and a later one matches index 0, the later one becomes best. A later
                // match at index 5, or a second match at index 3, keeps the earlier value.
                var combinedName = VietnameseTextNormalizer.Normalize((definition.Name ?? string.Empty) + " " + (definition.Label ?? string.Empty))
                    .Replace(' ', '_');

                for (var i = 0; i < priorityOrder.Length; i++)
                {
                    if (!combinedName.Contains(priorityOrder[i], StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (i >= bestPriorityIndex)
                    {
                        break;
                    }

                    bestPriorityIndex = i;
                    bestValue = value.Value;
                    break;
                }
            }
        }
        catch (Exception)
        {
            // Defer to text-based suggestion if metadata load fails.
        }

        // On failure, whatever was collected before the exception is returned, possibly partial
        // fields and a best value.
        return (fields, bestValue);
    }

    /// <summary>
    /// Composes the page's suggested name from its (active) Naming Template tokens together
    /// with the document's metadata context. Uses <see cref="PageNamingService.BuildName"/> with
    /// the resolved template, falling back through metadata and OCR title in that order.
    /// </summary>
    private async Task<string> ComposePageNameAsync(Page page, Document? doc, string? ocrText)
    {
        // Metadata is loaded for the page's document before the context is built, so template
        // tokens can refer to metadata keys.
        var (metadataFields, bestMetadataValue) = await CollectMetadataAsync(page.DocumentId);

        var context = await BuildNamingContextAsync(page, doc, ocrText, metadataFields);

        // Reads the user template field directly, not EffectiveNamingTemplateText. With no typed
        // template, this skips to metadata instead of using the mode-derived pattern. A template
        // that renders blank also falls through.
        if (!string.IsNullOrWhiteSpace(_workspaceNamingTemplate))
        {
            var fromTemplate = PageNamingService.BuildName(_workspaceNamingTemplate, context);
            if (!string.IsNullOrWhiteSpace(fromTemplate))
            {
                return PageNamingService.SanitizeFileName(fromTemplate, $"Trang {page.PageNumber}");
            }
        }

        if (!string.IsNullOrWhiteSpace(bestMetadataValue))
        {
            return PageNamingService.SanitizeFileName(bestMetadataValue, $"Trang {page.PageNumber}");
        }

        // Third choice is a title suggested from the OCR text. It is used only when the suggestion
        // reports HasTitle.
        var fallback = PageNamingService.SuggestTitleFromOcr(ocrText);
        if (fallback.HasTitle)
        {
            return PageNamingService.SanitizeFileName(fallback.Title, $"Trang {page.PageNumber}");
        }

        // Last resort is the built-in sequence pattern, rendered with the page's number. Every
        // branch passes the same page-number fallback to SanitizeFileName.
        return PageNamingService.SanitizeFileName(
            PageNamingService.BuildName("Trang {seq}", context),
            $"Trang {page.PageNumber}");
    }

    /// <summary>
    /// Computes the suggested auto-name for an <b>AutoFromOcr</b> page without
    /// persisting it. Returns <c>null</c> if the page is not AutoFromOcr or
    /// produces an identical name.
    /// </summary>
    internal async Task<string?> SuggestAutoNameAsync(Page page, Document? doc, string? ocrText)
    {
        // Only pages in AutoFromOcr mode get suggestions. Pages in other modes keep their names.
        if (page.NamingMode != PageNamingMode.AutoFromOcr)
        {
            return null;
        }

        try
        {
            var suggested = await ComposePageNameAsync(page, doc, ocrText);
            if (string.IsNullOrWhiteSpace(suggested))
            {
                return null;
            }

            // The comparison is ordinal, so a change of case alone counts as a new name.
            if (string.Equals(page.CustomName, suggested, StringComparison.Ordinal))
            {
                return null;
            }

            return suggested;
        }
        catch (Exception)
        {
            // Any failure while composing the name yields no suggestion, so the caller treats it
            // as no change.
            return null;
        }
    }

    /// <summary>
    /// For AutoFromOcr pages, composes a new name from the document's metadata fields,
    /// applies it to <paramref name="page"/> and persists the page. Returns <c>true</c> if
    /// the name was changed. Returns <c>false</c> when the mode is not AutoFromOcr,
    /// no name could be composed, or the composed name is identical to the current one.
    /// </summary>
    private async Task<bool> ApplyAutoNameAsync(Page page, Document? doc, string? ocrText)
    {
        var suggested = await SuggestAutoNameAsync(page, doc, ocrText);
        if (suggested == null)
        {
            return false;
        }

        // The name is changed on the passed page object and saved through the view model's own
        // page repository, not a scoped one.
        page.CustomName = suggested;
        await _pageRepository.UpdateAsync(page);
        return true;
    }

    #endregion
}
