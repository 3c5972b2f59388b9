/*
 * Runs the project list screen's commands: it opens, saves and closes the project and batch
 * dialogs, soft-deletes projects, manages the deleted-projects list and navigates into the scan
 * workspace for a batch. Data from the project and batch services is held in _allProjects and
 * _allBatches. Mutating commands change those lists and then rebuild the bound Projects and
 * Batches views through UpdateClientFilters/ApplyProjectFilters or ApplyBatchFilters. The
 * Open*Dialog commands fill the ProjectDialog* and BatchDialog* properties, and the
 * Save*InternalAsync methods read them back. IsNewProjectMode/IsNewBatchMode together with
 * CurrentEditingProject/CurrentEditingBatch decide between create and edit. Batch dialogs and
 * navigation act on SelectedProject, so a project must be selected before they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Views.Pages;

namespace RenreLin.ViewModels;

public partial class ProjectListViewModel : ObservableObject
{
    /// <summary>
    /// Clearing CurrentEditingProject makes a later edit-mode save return null instead of writing
    /// to the project that was open.
    /// </summary>
    [RelayCommand]
    private void CloseProjectDialog()
    {
        IsProjectDialogOpen = false;
        CurrentEditingProject = null;
    }

    #region Batch Management Commands

    [RelayCommand]
    private async Task OpenCreateBatchDialog()
    {
        // Batches belong to a project, so the dialog does not open when no project is selected.
        if (SelectedProject is null) return;

        // Waits for any batch load still in flight and discards its exception, because only
        // completion matters here.
        if (_loadBatchesTask != null && !_loadBatchesTask.IsCompleted)
        {
            try { await _loadBatchesTask; } catch { }
        }
        IsNewBatchMode = true;
        BatchDialogTitle = _localizationService["Dialog.CreateBatch.Title"];
        try
        {
            // The service proposes the next code for this project. If it throws, the fixed
            // "BATCH-001" is shown instead so the dialog still opens and the user can edit the
            // code.
            var code = await _batchService.GenerateBatchCodeAsync(SelectedProject.Id);
            BatchDialogCode = code;
        }
        catch
        {
            BatchDialogCode = "BATCH-001";
        }
        // Every field is reset so values from an earlier create or edit do not carry over.
        // IsNewBatchMode true with a null CurrentEditingBatch sends the next save down the create
        // branch.
        BatchDialogDescription = null;
        BatchDialogExpectedDocuments = 0;
        BatchDialogExpectedPages = 0;
        BatchDialogCreatedBy = null;
        BatchDialogStatus = BatchStatus.Created;
        CurrentEditingBatch = null;
        IsBatchDialogOpen = true;
    }

    [RelayCommand]
    private void CloseCreateBatchDialog()
    {
        CloseBatchDialog();
    }

    /// <summary>
    /// This is the shared close for both batch dialogs. Clearing CurrentEditingBatch makes an
    /// edit-mode save return null until the dialog is reopened.
    /// </summary>
    [RelayCommand]
    private void CloseBatchDialog()
    {
        IsBatchDialogOpen = false;
        CurrentEditingBatch = null;
    }

    /// <summary>
    /// Rebuilds DeletedProjects from the service and copies its count into DeletedProjectsCount.
    /// Callers run it after deleting, restoring or purging projects.
    /// </summary>
    private async Task RefreshDeletedProjectsAsync()
    {
        var deleted = await _projectService.GetDeletedProjectsAsync();
        DeletedProjects.Clear();
        foreach (var project in deleted)
        {
            DeletedProjects.Add(project);
        }
        DeletedProjectsCount = DeletedProjects.Count;
    }

    [RelayCommand]
    public async Task LoadProjectsAsync()
    {
        // IsLoading is reset in the finally block, so a throwing service call cannot leave the
        // loading state switched on.
        IsLoading = true;
        try
        {
            // Grid 'Lưu trữ' bám realtime vào AppSetting. Đồng bộ lại base trước khi resolve path.
            try
            {
                // If reading the setting fails or returns a blank value, the previous
                // _defaultStorageRoot is kept rather than being replaced with an empty path.
                var latestBase = await _appSettingsService.GetDefaultStoragePathAsync();
                if (!string.IsNullOrWhiteSpace(latestBase))
                {
                    _defaultStorageRoot = latestBase;
                }
            }
            catch { }

            // Client filter options are rebuilt from the fresh list before the filters are applied
            // to produce the visible Projects.
            var projects = await _projectService.GetAllProjectsAsync();
            _allProjects = projects.ToList();
            await RefreshDeletedProjectsAsync();
            UpdateClientFilters();
            ApplyProjectFilters();

            // This is a one-shot flag. It is cleared before the dialog opens, so the create dialog
            // appears once per request and not on every reload.
            if (_activeSessionService.AutoOpenCreateProjectDialog)
            {
                _activeSessionService.AutoOpenCreateProjectDialog = false;
                await OpenCreateDialog();
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Any exception is swallowed, which leaves _allBatches and the filtered view as they were
    /// before the call.
    /// </summary>
    public async Task LoadBatchesAsync(Guid projectId)
    {
        try
        {
            var batches = await _batchService.GetBatchesByProjectAsync(projectId);
            _allBatches = batches.ToList();
            ApplyBatchFilters();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Shared save for the project dialog. It returns the created or updated project, or null after
    /// a validation warning, after a service error, or in edit mode when CurrentEditingProject is
    /// null. SaveAndCreateBatchAsync uses that null to skip its follow-up step.
    /// </summary>
    private async Task<Project?> SaveProjectInternalAsync()
    {
        if (string.IsNullOrWhiteSpace(ProjectDialogName))
        {
            System.Windows.MessageBox.Show(_localizationService["Validation.ProjectNameRequired"], _localizationService["Dialog.Warning"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return null;
        }
        // Only the day parts are compared. An end on the same day as the start but at an earlier
        // time passes, while an end on an earlier day is rejected.
        if (ProjectDialogStartDate.HasValue && ProjectDialogEndDate.HasValue
            && ProjectDialogEndDate.Value.Date < ProjectDialogStartDate.Value.Date)
        {
            System.Windows.MessageBox.Show(_localizationService["Validation.EndDateEarlierThanStartDate"], _localizationService["Dialog.Warning"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return null;
        }

        if (IsNewProjectMode)
        {
            // A blank code is generated by the service. If that fails, the fallback is built from
            // today's date, "001" and the first six hex characters of a new Guid, so two fallbacks
            // made on the same day still differ.
            if (string.IsNullOrWhiteSpace(ProjectDialogCode))
            {
                try
                {
                    var generatedCode = await _projectService.GenerateProjectCodeAsync();
                    ProjectDialogCode = generatedCode;
                }
                catch
                {
                    ProjectDialogCode = $"DA-{DateTime.Now:yyyyMMdd}-001-{Guid.NewGuid().ToString("N").Substring(0, 6)}";
                }
            }

            // Đồng bộ gốc lưu trữ mới nhất trước khi resolve/validate thư mục dự án.
            try
            {
                var latestBase = await _appSettingsService.GetDefaultStoragePathAsync();
                if (!string.IsNullOrWhiteSpace(latestBase))
                {
                    _defaultStorageRoot = latestBase;
                }
            }
            catch { }

            // A blank path is resolved from the default root, and a typed path is resolved as
            // entered. Both calls pass the project code and the default root. The result is
            // written back so the dialog and ValidateDialogStoragePath both see the final path.
            var resolvedPath = string.IsNullOrWhiteSpace(ProjectDialogStoragePath)
                ? RenreLin.Shared.Helpers.StoragePathValidator.ResolveProjectStoragePath(_defaultStorageRoot, ProjectDialogCode, _defaultStorageRoot)
                : RenreLin.Shared.Helpers.StoragePathValidator.ResolveProjectStoragePath(ProjectDialogStoragePath, ProjectDialogCode, _defaultStorageRoot);
            ProjectDialogStoragePath = resolvedPath;

            // Validate đầy đủ trước khi tạo
            var pathCheck = ValidateDialogStoragePath();
            if (!pathCheck.IsValid)
            {
                System.Windows.MessageBox.Show(pathCheck.Message, _localizationService["Dialog.Warning"],
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return null;
            }

            try
            {
                // CreateProjectAsync takes only code, name, path, client and description. Manager
                // and dates are set afterwards and saved with a second UpdateProjectAsync, but
                // only when at least one of them was given.
                var project = await _projectService.CreateProjectAsync(
                    ProjectDialogCode.Trim(),
                    ProjectDialogName.Trim(),
                    resolvedPath,
                    ProjectDialogClient?.Trim(),
                    ProjectDialogDescription);
                var needsExtraUpdate = false;
                if (!string.IsNullOrWhiteSpace(ProjectDialogManager))
                {
                    project.Manager = ProjectDialogManager.Trim();
                    needsExtraUpdate = true;
                }
                if (ProjectDialogStartDate.HasValue)
                {
                    project.StartDate = ProjectDialogStartDate;
                    needsExtraUpdate = true;
                }
                if (ProjectDialogEndDate.HasValue)
                {
                    project.EndDate = ProjectDialogEndDate;
                    needsExtraUpdate = true;
                }

                if (needsExtraUpdate)
                {
                    await _projectService.UpdateProjectAsync(project);
                }
                // The new project goes to the front of _allProjects and becomes the selection. The
                // dialog closes only on success, so a failure leaves it open for correction.
                _allProjects.Insert(0, project);
                UpdateClientFilters();
                ApplyProjectFilters();
                SelectedProject = project;
                IsProjectDialogOpen = false;
                return project;
            }
            catch (Exception ex)
            {
                // The exception is logged with the project code and shown as its innermost
                // message. The dialog stays open.
                RenreLin.Shared.ExceptionDiagnostics.Log("Tạo dự án", ex, $"Mã dự án: {ProjectDialogCode}");
                System.Windows.MessageBox.Show(RenreLin.Shared.ExceptionDiagnostics.GetInnermostMessage(ex), _localizationService["Dialog.Warning"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return null;
            }
        }
        else
        {
            if (CurrentEditingProject is null) return null;

            // The target path is validated only when it changed. An unchanged path is never
            // rechecked, so other fields can still be edited.
            var storagePathChanged = IsProjectStoragePathChanged;

            // Pre-validate target path only when changed.
            if (storagePathChanged)
            {
                var pathCheckEdit = ValidateDialogStoragePath();
                if (!pathCheckEdit.IsValid)
                {
                    System.Windows.MessageBox.Show(pathCheckEdit.Message, _localizationService["Dialog.Warning"],
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return null;
                }
            }

            try
            {
                // Fields are written directly onto CurrentEditingProject before the service call.
                // If UpdateProjectAsync throws, the object keeps the new values in memory.
                CurrentEditingProject.Name = ProjectDialogName.Trim();
                CurrentEditingProject.Client = ProjectDialogClient?.Trim();
                CurrentEditingProject.Description = ProjectDialogDescription;
                CurrentEditingProject.Status = ProjectDialogStatus;
                CurrentEditingProject.StartDate = ProjectDialogStartDate;
                CurrentEditingProject.EndDate = ProjectDialogEndDate;
                CurrentEditingProject.Manager = ProjectDialogManager?.Trim();
                await _projectService.UpdateProjectAsync(CurrentEditingProject);

                // The active session holds its own Project reference, and only Name and Status are
                // copied to it when it refers to the same project.
                if (_activeSessionService.CurrentProject?.Id == CurrentEditingProject.Id)
                {
                    _activeSessionService.CurrentProject.Name = CurrentEditingProject.Name;
                    _activeSessionService.CurrentProject.Status = CurrentEditingProject.Status;
                }

                // Change the directory last so metadata saved above can't be lost by a move.
                if (storagePathChanged && !string.IsNullOrWhiteSpace(ProjectDialogStoragePath))
                {
                    // The image cache is cleared only when existing data is being moved, and this
                    // happens before the service call.
                    if (ProjectDialogMoveExistingData)
                    {
                        RenreLin.Views.Pages.ImageCacheConverter.ClearCache();
                    }

                    var updated = await _projectService.ChangeProjectStoragePathAsync(
                        CurrentEditingProject.Id, ProjectDialogStoragePath, ProjectDialogMoveExistingData);

                    // The path is taken from the project the service returns, not from the dialog
                    // text, so the edited project and the session both get the stored value.
                    CurrentEditingProject.StoragePath = updated.StoragePath;
                    if (_activeSessionService.CurrentProject?.Id == CurrentEditingProject.Id)
                    {
                        _activeSessionService.CurrentProject.StoragePath = updated.StoragePath;
                    }
                }

                // Replaces the entry with the same Id. When none is found (index -1), _allProjects
                // is left unchanged.
                var index = _allProjects.FindIndex(p => p.Id == CurrentEditingProject.Id);
                if (index >= 0)
                {
                    _allProjects[index] = CurrentEditingProject;
                }

                UpdateClientFilters();
                ApplyProjectFilters();
                // Setting null and then the same object raises two change notifications. Without
                // the null step, reassigning an equal value would not notify, and anything bound
                // to the selection would keep showing stale values.
                var prev = SelectedProject;
                if (prev != null && prev.Id == CurrentEditingProject.Id)
                {
                    SelectedProject = null;
                    SelectedProject = CurrentEditingProject;
                }

                // The dialog closes and CurrentEditingProject is cleared only after every step,
                // including an optional storage move, has succeeded.
                IsProjectDialogOpen = false;
                var updatedProject = CurrentEditingProject;
                CurrentEditingProject = null;
                return updatedProject;
            }
            catch (Exception ex)
            {
                RenreLin.Shared.ExceptionDiagnostics.Log("Cập nhật dự án", ex, $"Mã dự án: {ProjectDialogCode}");
                System.Windows.MessageBox.Show(RenreLin.Shared.ExceptionDiagnostics.GetInnermostMessage(ex), _localizationService["Dialog.Warning"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return null;
            }
        }
    }

    [RelayCommand]
    private async Task SaveProjectAsync()
    {
        await SaveProjectInternalAsync();
    }

    [RelayCommand]
    private async Task SaveAndCreateBatchAsync()
    {
        // The batch dialog opens only when the save returned a project. A newly created project is
        // already SelectedProject, so the batch dialog targets it.
        var project = await SaveProjectInternalAsync();
        if (project != null)
        {
            await OpenCreateBatchDialog();
        }
    }

    /// <summary>
    /// CreateProjectAsync and UpdateProjectAsync both call SaveProjectAsync; IsNewProjectMode alone
    /// decides create or update.
    /// </summary>
    [RelayCommand]
    private async Task CreateProjectAsync()
    {
        await SaveProjectAsync();
    }

    [RelayCommand]
    private async Task DeleteProjectAsync(Project? project = null)
    {
        // Row buttons pass their project, and toolbar use falls back to SelectedProject.
        project ??= SelectedProject;
        if (project is null) return;

        var message = string.Format(_localizationService["ProjectManagement.ConfirmDeleteProjectMsg"], project.Name);
        var title = _localizationService["ProjectManagement.ConfirmDeleteProjectTitle"];

        if (System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // There is no try/catch here, so if the service throws, the exception leaves before any
        // local list is touched.
        await _projectService.DeleteProjectAsync(project.Id);
        // The project is removed by reference, so it must be the same object held in _allProjects.
        // The refresh then lists it among the deleted projects.
        _allProjects.Remove(project);
        await RefreshDeletedProjectsAsync();
        UpdateClientFilters();
        ApplyProjectFilters();

        // If the deleted project was selected, the selection moves to the first visible project,
        // or to null when the filtered list is empty.
        if (SelectedProject == project)
        {
            SelectedProject = Projects.FirstOrDefault();
        }
    }

    [RelayCommand]
    private async Task OpenDeletedProjectsDialogAsync()
    {
        await RefreshDeletedProjectsAsync();
        IsDeletedProjectsDialogOpen = true;
    }

    [RelayCommand]
    private void CloseDeletedProjectsDialog()
    {
        IsDeletedProjectsDialogOpen = false;
    }

    [RelayCommand]
    private async Task RestoreProjectAsync(Project project)
    {
        if (project is null) return;

        var message = string.Format(_localizationService["ProjectManagement.ConfirmRestoreProjectMsg"], project.Name);
        var title = _localizationService["ProjectManagement.ConfirmRestoreProjectTitle"];

        if (System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var restored = await _projectService.RestoreProjectAsync(project.Id);
            await RefreshDeletedProjectsAsync();

            // Any stale copy is removed by Id, the restored project is inserted, and then the list
            // is re-sorted newest CreatedAt first. The restored project therefore lands at its
            // creation-date position. Because the sort is stable, it stays ahead of projects with
            // an equal CreatedAt.
            _allProjects.RemoveAll(p => p.Id == restored.Id);
            _allProjects.Insert(0, restored);
            _allProjects = _allProjects.OrderByDescending(p => p.CreatedAt).ToList();
            UpdateClientFilters();
            ApplyProjectFilters();
            // The instance from the visible list is preferred. If the filters hide the restored
            // project, the returned object is selected directly.
            SelectedProject = Projects.FirstOrDefault(p => p.Id == restored.Id) ?? restored;

            // The trash dialog closes by itself once nothing is left to restore.
            if (DeletedProjects.Count == 0)
            {
                IsDeletedProjectsDialogOpen = false;
            }
        }
        catch (Exception ex)
        {
            RenreLin.Shared.ExceptionDiagnostics.Log("Khôi phục dự án", ex, $"Mã dự án: {project.Code}");
            System.Windows.MessageBox.Show(RenreLin.Shared.ExceptionDiagnostics.GetInnermostMessage(ex), _localizationService["Dialog.Warning"],
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task PermanentlyDeleteProjectAsync(Project project)
    {
        if (project is null) return;

        var message = string.Format(_localizationService["ProjectManagement.ConfirmPermanentDeleteProjectMsg"], project.Name);
        var title = _localizationService["ProjectManagement.ConfirmPermanentDeleteProjectTitle"];

        if (System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Only the deleted list is refreshed, because a deleted project is no longer in
            // _allProjects.
            await _projectService.PermanentlyDeleteProjectAsync(project.Id);
            await RefreshDeletedProjectsAsync();
            if (DeletedProjects.Count == 0)
            {
                IsDeletedProjectsDialogOpen = false;
            }
        }
        catch (Exception ex)
        {
            RenreLin.Shared.ExceptionDiagnostics.Log("Xóa vĩnh viễn dự án", ex, $"Mã dự án: {project.Code}");
            System.Windows.MessageBox.Show(RenreLin.Shared.ExceptionDiagnostics.GetInnermostMessage(ex), _localizationService["Dialog.Warning"],
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task EmptyDeletedProjectsAsync()
    {
        // With an empty trash there is nothing to confirm. Otherwise the confirmation message
        // shows how many projects will go.
        if (DeletedProjects.Count == 0) return;

        var message = string.Format(_localizationService["ProjectManagement.ConfirmEmptyTrashMsg"], DeletedProjects.Count);
        var title = _localizationService["ProjectManagement.ConfirmEmptyTrashTitle"];
        if (System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Projects are deleted one at a time. If one fails, the earlier deletions stand, the
            // loop stops, the error is shown and DeletedProjects is not refreshed.
            var ids = DeletedProjects.Select(p => p.Id).ToList();
            foreach (var id in ids)
            {
                await _projectService.PermanentlyDeleteProjectAsync(id);
            }
            await RefreshDeletedProjectsAsync();
            IsDeletedProjectsDialogOpen = false;
        }
        catch (Exception ex)
        {
            RenreLin.Shared.ExceptionDiagnostics.Log("Dọn sạch thùng rác dự án", ex, null);
            System.Windows.MessageBox.Show(RenreLin.Shared.ExceptionDiagnostics.GetInnermostMessage(ex), _localizationService["Dialog.Warning"],
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Mirrors SaveProjectInternalAsync for batches. It returns null without a selected project, on
    /// a service error, or in edit mode with no CurrentEditingBatch.
    /// </summary>
    private async Task<Batch?> SaveBatchInternalAsync()
    {
        if (SelectedProject is null) return null;

        if (IsNewBatchMode)
        {
            // A blank code is regenerated. The fallback is the same literal for every project.
            if (string.IsNullOrWhiteSpace(BatchDialogCode))
            {
                try
                {
                    var generatedCode = await _batchService.GenerateBatchCodeAsync(SelectedProject.Id);
                    BatchDialogCode = generatedCode;
                }
                catch
                {
                    BatchDialogCode = $"BATCH-001";
                }
            }

            try
            {
                var batch = await _batchService.CreateBatchAsync(
                    SelectedProject.Id,
                    BatchDialogCode.Trim(),
                    BatchDialogDescription,
                    BatchDialogExpectedDocuments,
                    BatchDialogExpectedPages);

                // CreatedBy is not a CreateBatchAsync parameter, so it costs a second
                // UpdateBatchAsync, and only when a value was entered.
                if (!string.IsNullOrWhiteSpace(BatchDialogCreatedBy))
                {
                    batch.CreatedBy = BatchDialogCreatedBy.Trim();
                    await _batchService.UpdateBatchAsync(batch);
                }

                // The new batch goes to the front of _allBatches and is selected. The dialog
                // closes only when creation succeeded.
                _allBatches.Insert(0, batch);
                ApplyBatchFilters();
                SelectedBatch = batch;
                IsBatchDialogOpen = false;
                return batch;
            }
            catch (Exception ex)
            {
                // The log context is a localized string formatted with the project code and the
                // batch code.
                RenreLin.Shared.ExceptionDiagnostics.Log("Tạo lô", ex, LocalizationService.Instance.Format("Pl2I.T001", new object?[] { SelectedProject?.Code, BatchDialogCode }));
                System.Windows.MessageBox.Show(RenreLin.Shared.ExceptionDiagnostics.GetInnermostMessage(ex), _localizationService["Dialog.Warning"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return null;
            }
        }
        else
        {
            if (CurrentEditingBatch is null) return null;

            try
            {
                // Edit mode never writes BatchDialogCode back. Only description, expected counts,
                // created-by and status change, so editing the code field has no effect.
                CurrentEditingBatch.Description = BatchDialogDescription;
                CurrentEditingBatch.ExpectedDocuments = BatchDialogExpectedDocuments;
                CurrentEditingBatch.ExpectedPages = BatchDialogExpectedPages;
                CurrentEditingBatch.CreatedBy = BatchDialogCreatedBy;
                CurrentEditingBatch.Status = BatchDialogStatus;

                await _batchService.UpdateBatchAsync(CurrentEditingBatch);

                // Replaces the entry with the same Id. When none is found, _allBatches is left
                // unchanged.
                var index = _allBatches.FindIndex(b => b.Id == CurrentEditingBatch.Id);
                if (index >= 0)
                {
                    _allBatches[index] = CurrentEditingBatch;
                }

                ApplyBatchFilters();
                IsBatchDialogOpen = false;
                var updatedBatch = CurrentEditingBatch;
                CurrentEditingBatch = null;
                return updatedBatch;
            }
            catch (Exception ex)
            {
                RenreLin.Shared.ExceptionDiagnostics.Log("Cập nhật lô", ex, LocalizationService.Instance.Format("Pl2I.T002", new object?[] { SelectedProject?.Code, BatchDialogCode }));
                System.Windows.MessageBox.Show(RenreLin.Shared.ExceptionDiagnostics.GetInnermostMessage(ex), _localizationService["Dialog.Warning"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return null;
            }
        }
    }

    [RelayCommand]
    private async Task SaveBatchAsync()
    {
        await SaveBatchInternalAsync();
    }

    [RelayCommand]
    private async Task SaveAndOpenBatchAsync()
    {
        // Navigation happens only after a successful save. NavigateToScanWorkspace also does
        // nothing without a SelectedProject.
        var batch = await SaveBatchInternalAsync();
        if (batch != null)
        {
            NavigateToScanWorkspace(batch);
        }
    }
    
    [RelayCommand]
    private async Task CreateBatchAsync()
    {
        await SaveBatchAsync();
    }

    [RelayCommand]
    private async Task DeleteBatchAsync(Batch batch)
    {
        // The batch is removed by reference. If it was selected, the selection falls to the first
        // visible batch, or to null.
        if (batch is null || SelectedProject is null) return;

        var message = string.Format(_localizationService["BatchManagement.ConfirmDeleteBatchMsg"], batch.Code);
        var title = _localizationService["BatchManagement.ConfirmDeleteBatchTitle"];
        
        if (System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        await _batchService.DeleteBatchAsync(batch.Id);
        _allBatches.Remove(batch);
        ApplyBatchFilters();

        if (SelectedBatch == batch)
        {
            SelectedBatch = Batches.FirstOrDefault();
        }
    }

    #endregion

    #region Project Persistence Commands

    [RelayCommand]
    private void OpenEditProjectDialog(Project? project = null)
    {
        // Opening the editor also selects the project, so commands that act on SelectedProject
        // afterwards target the one being edited.
        project ??= SelectedProject;
        if (project is null) return;

        if (SelectedProject?.Id != project.Id)
        {
            SelectedProject = project;
        }

        IsNewProjectMode = false;
        ProjectDialogTitle = _localizationService["Dialog.EditProject.Title"];
        CurrentEditingProject = project;
        // Storage state is reset for each edit: the custom base is cleared, moving existing data
        // defaults to on, and no storage error is shown.
        _customStorageBasePath = null;
        ProjectDialogMoveExistingData = true;
        ProjectDialogStorageError = null;

        ProjectDialogCode = project.Code;
        ProjectDialogName = project.Name;
        ProjectDialogClient = project.Client;
        ProjectDialogManager = project.Manager;
        ProjectDialogStatus = project.Status;
        ProjectDialogStartDate = project.StartDate;
        ProjectDialogEndDate = project.EndDate;
        ProjectDialogDescription = project.Description;
        // A project without a stored path shows the path resolved from the default root and its
        // code, with no user path given.
        ProjectDialogStoragePath = !string.IsNullOrWhiteSpace(project.StoragePath)
            ? project.StoragePath
            : RenreLin.Shared.Helpers.StoragePathValidator.ResolveProjectStoragePath(null, project.Code, _defaultStorageRoot);
        IsProjectDialogOpen = true;
    }

    [RelayCommand]
    private async Task CreateBatchForProjectAsync(Project? project = null)
    {
        var target = project ?? SelectedProject;
        if (target is null)
        {
            return;
        }

        // Selecting the target first makes OpenCreateBatchDialog generate the code and build the
        // batch for this project.
        if (SelectedProject?.Id != target.Id)
        {
            SelectedProject = target;
        }

        await OpenCreateBatchDialog();
    }

    [RelayCommand]
    private void ChangeProjectStorageQuick(Project? project = null)
    {
        var target = project ?? SelectedProject;
        if (target is null)
        {
            return;
        }

        // The edit dialog is opened first so that the folder browser works on this project's
        // dialog state.
        OpenEditProjectDialog(target);
        BrowseProjectStorageFolder();
    }

    [RelayCommand]
    private void CopyProjectCode(Project? project = null)
    {
        var target = project ?? SelectedProject;
        if (target is null || string.IsNullOrWhiteSpace(target.Code))
        {
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(target.Code);
        }
        catch
        {
            // Clipboard is best effort in MVVM and should not break row actions.
        }
    }

    [RelayCommand]
    private void CloseEditProjectDialog()
    {
        CloseProjectDialog();
    }

    [RelayCommand]
    private async Task UpdateProjectAsync()
    {
        await SaveProjectAsync();
    }

    #endregion
    #region Batch Persistence Commands

    [RelayCommand]
    private void OpenEditBatchDialog(Batch batch)
    {
        if (batch is null) return;

        IsNewBatchMode = false;
        BatchDialogTitle = _localizationService["Dialog.EditBatch.Title"];
        CurrentEditingBatch = batch;

        BatchDialogCode = batch.Code;
        BatchDialogDescription = batch.Description;
        BatchDialogExpectedDocuments = batch.ExpectedDocuments;
        BatchDialogExpectedPages = batch.ExpectedPages;
        BatchDialogCreatedBy = batch.CreatedBy;
        // The status goes through NormalizeSelectableBatchStatus. A later save therefore writes
        // back that normalized value, which may differ from the original batch.Status.
        BatchDialogStatus = NormalizeSelectableBatchStatus(batch.Status);
        IsBatchDialogOpen = true;
    }

    [RelayCommand]
    private void CloseEditBatchDialog()
    {
        CloseBatchDialog();
    }

    [RelayCommand]
    private async Task UpdateBatchAsync()
    {
        await SaveBatchAsync();
    }
    #endregion

    [RelayCommand]
    private void NavigateToScanWorkspace(Batch batch)
    {
        if (batch is null || SelectedProject is null) return;
        
        // Both the project and the batch are placed in the active session before Navigate. A batch
        // without a selected project does nothing.
        _activeSessionService.CurrentProject = SelectedProject;
        _activeSessionService.CurrentBatch = batch;
        
        _navigationService.Navigate(typeof(ScanWorkspacePage));
    }

    [RelayCommand]
    private void NavigateToProcessingWorkspace(Batch batch)
    {
        // The processing workspace command leads to the same scan workspace page as a double-click
        // on a batch.
        NavigateToScanWorkspace(batch);
    }

    [RelayCommand]
    private void OpenStorageFolder()
    {
        // SelectedProject is passed as it is and may be null.
        OpenProjectStorageInExplorer(SelectedProject);
    }

    [RelayCommand]
    private void DoubleClickBatch(Batch batch)
    {
        NavigateToScanWorkspace(batch);
    }
}
