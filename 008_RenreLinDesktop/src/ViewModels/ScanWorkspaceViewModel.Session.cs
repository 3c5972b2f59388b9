/*
 * Holds session-level helpers of the scan workspace: restoring the page to select, counting
 * deleted pages of a batch, keeping a warm TWAIN session in step with the selected scanner,
 * showing an export notice that hides itself, saving the auto-OCR and auto-metadata switches, and
 * applying one lossless operation to the previewed page. The nested QuickCreateFlow drives the
 * quick-create panel. Opening it records the selected batch as reference. Confirming creates a
 * project only when none is selected, then a batch, makes that batch the active session batch and
 * selects it.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Imaging;
using RenreLin.Scanner.Twain;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel
{
    private IReadOnlyList<PageViewModel>? _allPages;
    private Guid? _pendingDocRestore;
    private Guid? _lastViewedPageId;
    private QuickCreateFlow? _quickCreateFlowInstance;

    /// <summary>
    /// Created on first use and then reused for the life of this view model.
    /// </summary>
    private QuickCreateFlow _quickCreateFlow => _quickCreateFlowInstance ??= new QuickCreateFlow(this);

    /// <summary>
    /// Finds the open ScanWorkspaceWindow whose DataContext is this view model, or null if none is
    /// open.
    /// </summary>
    private dynamic? _currentWindow => WpfHostWindows().OfType<Views.ScanWorkspaceWindow>().FirstOrDefault(w => w.DataContext == this);

    public string BusyText => IsBusy ? StatusText : string.Empty;

    /// <summary>
    /// Yields nothing when Application.Current is null, so callers can enumerate without a null
    /// check.
    /// </summary>
    private static IEnumerable<System.Windows.Window> WpfHostWindows()
        => System.Windows.Application.Current?.Windows.Cast<System.Windows.Window>() ?? Enumerable.Empty<System.Windows.Window>();

    private Task LoadMetadataForDocumentAsync(Document doc, MetadataTemplate? targetTemplate = null)
        => RefreshMetadataTemplatesAsync(doc, targetTemplate);

    /// <summary>
    /// With no scanner selected, any warm TWAIN session is dropped. Otherwise a pre-warm for the
    /// scanner and scan profile is scheduled after delayMs.
    /// </summary>
    private void SyncWarmScannerSession(int delayMs)
    {
        if (SelectedScanner is null)
        {
            TwainScannerDevice.DiscardWarmSession();
            return;
        }

        TwainScannerDevice.SchedulePreWarm(SelectedScanner, SelectedScanProfile, delayMs);
    }

    private void ShowExportNotificationWithAutoDismiss()
    {
        IsExportNotificationVisible = true;
        // The timer is built on the dispatcher thread so that its Tick runs there. The previous
        // timer is stopped first, so an older timer cannot hide a newer notice early; each notice
        // stays 8 seconds.
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            _exportNotificationTimer?.Stop();
            _exportNotificationTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(8)
            };
            _exportNotificationTimer.Tick += (s, e) =>
            {
                _exportNotificationTimer.Stop();
                IsExportNotificationVisible = false;
            };
            _exportNotificationTimer.Start();
        });
    }

    /// <summary>
    /// Stored as the text True or False in the Scan group.
    /// </summary>
    private Task SaveAutoOcrEnabledSettingAsync(bool value)
        => SaveAppSettingAsync("AutoOcrEnabled", value ? "True" : "False", "Scan", "Tự động OCR sau khi quét");

    private Task SaveAutoMetadataEnabledSettingAsync(bool value)
        => SaveAppSettingAsync("AutoMetadataEnabled", value ? "True" : "False", "Scan", "Tự động trích xuất metadata sau OCR");

    /// <summary>
    /// Stops both timers so that no Tick reaches this view model while the window closes.
    /// </summary>
    private void BeginExplicitCloseAndClearPendingSave()
    {
        _exportNotificationTimer?.Stop();
        _statusToastTimer?.Stop();
    }

    private async Task RefreshDeletedPagesCountAsync(Guid batchId)
    {
        // Guid.Empty stands for no batch, so the count is reset without querying.
        if (batchId == Guid.Empty)
        {
            DeletedPagesCount = 0;
            return;
        }

        var docIds = (await _documentRepository.GetByBatchIdAsync(batchId)).Select(d => d.Id).ToList();
        // No documents means no query. includeDeleted is required because only deleted pages are
        // counted.
        IReadOnlyList<Page> pages = docIds.Count == 0 ? [] : await _pageRepository.GetByDocumentIdsAsync(docIds, includeDeleted: true);
        DeletedPagesCount = pages.Count(p => p.IsDeleted);
    }

    /// <summary>
    /// Uses the page targeted by the session service first, then the last viewed page. The target
    /// is cleared so it applies only once. When neither is a non-deleted page, it falls back to the
    /// first non-deleted page of the last selected document. If nothing matches, the selection
    /// stays as it was.
    /// </summary>
    private void RestoreLastSelectedPage()
    {
        var targetId = _activeSessionService.TargetPageId ?? _lastViewedPageId;
        _activeSessionService.TargetPageId = null;
        var page = targetId is Guid id ? Pages.FirstOrDefault(p => p.Id == id && !p.IsDeleted) : null;
        if (page is null && _activeSessionService.LastSelectedDocumentId is Guid docId)
        {
            page = Documents.FirstOrDefault(d => d.Document.Id == docId)?.Pages.FirstOrDefault(p => !p.IsDeleted);
        }

        if (page is not null)
        {
            SelectedPage = page;
        }
    }

    /// <summary>
    /// Matches the page by file path among the selected document's pages and reloads it in a fresh
    /// scope. It then applies one lossless operation of the given type, with the angle as a double
    /// parameter, and saves the page. It returns quietly if no page matches.
    /// </summary>
    private async Task ProcessFastPreviewStepAsync(string type, string? filePath, string storagePath, string batchCode, float angle)
    {
        using var scope = _scopeFactory.CreateScope();
        var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();
        var imgService = scope.ServiceProvider.GetRequiredService<ImageProcessingService>();
        var pageId = SelectedDocumentPages.FirstOrDefault(p => p.FilePath == filePath)?.Id;
        var page = pageId is null ? null : await pageRepo.GetByIdAsync(pageId.Value);
        if (page == null)
        {
            return;
        }

        var op = new PipelineOperation { Type = type, Parameters = new Dictionary<string, object> { ["Angle"] = (double)angle } };
        ImageProcessingService.ApplyLosslessOperationsBatch(new[] { page }, new[] { op }, storagePath, batchCode, imgService);
        await pageRepo.UpdateAsync(page);
    }

    private sealed class QuickCreateFlow
    {
        private readonly ScanWorkspaceViewModel _vm;

        public QuickCreateFlow(ScanWorkspaceViewModel vm) => _vm = vm;

        /// <summary>
        /// The batch selected at opening becomes the reference that CanCloneQuickCreateConfig and
        /// the clone hint depend on.
        /// </summary>
        public Task OpenAsync(CancellationToken ct)
        {
            _vm.QuickCreateError = string.Empty;
            _vm.QuickCreateReferenceBatch = _vm.SelectedBatch;
            _vm.IsQuickCreateOpen = true;
            return Task.CompletedTask;
        }

        public void Cancel()
        {
            _vm.IsQuickCreateOpen = false;
            _vm.QuickCreateError = string.Empty;
        }

        public void BrowseFolder()
        {
            // The chosen folder is used both as the storage path and as the note.
            var dialog = new Microsoft.Win32.OpenFolderDialog();
            if (dialog.ShowDialog() == true)
            {
                _vm.QuickCreateStoragePath = dialog.FolderName;
                _vm.QuickCreateNote = dialog.FolderName;
            }
        }

        /// <summary>
        /// IsQuickCreateBusy stays true for the whole run and is reset in finally, so
        /// CanUseQuickCreate returns even after a failure. Any exception only sets QuickCreateError
        /// and leaves the panel open.
        /// </summary>
        public async Task ConfirmAsync(CancellationToken ct)
        {
            _vm.IsQuickCreateBusy = true;
            _vm.QuickCreateError = string.Empty;
            try
            {
                var project = _vm.SelectedProject;
                if (project is null)
                {
                    var code = await _vm._projectService.GenerateProjectCodeAsync(ct);
                    // A blank project name falls back to the generated code.
                    var name = string.IsNullOrWhiteSpace(_vm.QuickCreateProjectName) ? code : _vm.QuickCreateProjectName.Trim();
                    // Gốc lưu trữ như ProjectListViewModel: cài đặt mặc định, rồi thư mục dự án theo mã
                    var root = await _vm._appSettingsService.GetDefaultStoragePathAsync(ct);
                    // The path is resolved from the typed folder, the new code and the default
                    // storage root.
                    var storagePath = RenreLin.Shared.Helpers.StoragePathValidator.ResolveProjectStoragePath(_vm.QuickCreateStoragePath, code, root);
                    project = await _vm._projectService.CreateProjectAsync(code, name, storagePath, ct: ct);
                    _vm.Projects.Add(project);
                }

                // A blank batch code is generated for the project; a typed one is trimmed.
                var batchCode = string.IsNullOrWhiteSpace(_vm.QuickCreateBatchCode)
                    ? await _vm._batchService.GenerateBatchCodeAsync(project.Id, ct)
                    : _vm.QuickCreateBatchCode.Trim();
                var batch = await _vm._batchService.CreateBatchAsync(project.Id, batchCode, ct: ct);
                _vm._activeSessionService.CurrentBatch = batch;
                _vm.IsQuickCreateOpen = false;
                // If the project is already selected, its batches are reloaded so the new batch
                // can be picked, keeping the old selection if it is not found. Otherwise the new
                // project is selected, and the batch is not selected here.
                if (_vm.SelectedProject?.Id == project.Id)
                {
                    await _vm.LoadBatchesAsync(project.Id);
                    _vm.SelectedBatch = _vm.Batches.FirstOrDefault(b => b.Id == batch.Id) ?? _vm.SelectedBatch;
                }
                else
                {
                    _vm.SelectedProject = project;
                }
            }
            catch (Exception ex)
            {
                _vm.QuickCreateError = ex.Message;
            }
            finally
            {
                _vm.IsQuickCreateBusy = false;
            }
        }
    }
}
