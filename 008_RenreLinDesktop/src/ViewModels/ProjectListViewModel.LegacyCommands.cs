/*
 * Runs the project list screen's commands: creating, editing, deleting, restoring and permanently
 * deleting projects, creating and editing batches, and sending a batch to the scan or processing
 * workspace. Each command that changes a project calls the project service and then
 * LoadProjectsAsync. LoadProjectsAsync rebuilds Projects and DeletedProjects from the dashboard
 * data, recomputes the summary counters and ends with ApplyFilters to refresh ProjectsView. Batch
 * commands reload one project's batches through LoadBatchesForProjectAsync. EditingProject,
 * EditingBatch, NewBatch, SelectedProjectForBatch and the dialog visibility flags are shared
 * state: open commands fill them and save commands read them.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Windows.Forms;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Application.Services;
using RenreLin.Infrastructure.Services;
using RenreLin.WPF.Services;
using ApplicationException = System.ApplicationException;
using MessageBox = RenreLin.WPF.Services.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using Button = System.Windows.Controls.Button;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;
using BitmapImage = System.Windows.Media.Imaging.BitmapImage;
using UriKind = System.UriKind;

namespace RenreLin.ViewModels
{
    public partial class ProjectListViewModel : ObservableObject
    {
        [RelayCommand]
        private async System.Threading.Tasks.Task OpenCreateBatchDialog()
        {
            // Reload fresh data: batches may have been created or deleted since last load
            // (e.g. returning from scan workspace). The project combo must reflect DB state.
            await LoadProjectsAsync();
            // A fresh DTO is used so that a name or project id typed in an earlier, cancelled
            // dialog does not carry over into this one.
            NewBatch = new BatchCreateDto();
            // Resetting to null before picking the first project means the First() assignment is
            // seen as a change even when the same project was selected before. That makes
            // OnSelectedProjectForBatchChanged load its batches again.
            SelectedProjectForBatch = null;
            // With no projects the selection stays null, and SaveBatchAsync will then refuse to
            // save until the user picks one.
            if (Projects.Count > 0)
                SelectedProjectForBatch = Projects.First();
            IsCreateBatchDialogVisible = true;
        }

        [RelayCommand]
        private void CloseCreateBatchDialog()
        {
            IsCreateBatchDialogVisible = false;
        }

        /// <summary>
        /// Does the same as CloseCreateBatchDialog, so either command name can be bound in XAML to
        /// hide the create-batch dialog.
        /// </summary>
        [RelayCommand]
        private void CloseBatchDialog()
        {
            IsCreateBatchDialogVisible = false;
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task LoadProjectsAsync()
        {
            // One call returns active projects, all of their batches and deleted projects.
            // Grouping the batches with ToLookup lets each project find its own batches without
            // rescanning the full list. A project with no batches gets an empty sequence, not a
            // missing key.
            var (projects, batches, deletedProjects) = await _projectService.GetDashboardDataAsync();
            var batchesByProject = batches.ToLookup(b => b.ProjectId);

            // The dashboard counters are computed from the whole batch list, not per project, and
            // are set before the project collections are rebuilt.
            TotalBatches       = batches.Count;
            // Each batch status falls into one bucket: Created and ScanOmitted are pending; Open,
            // Closed and their Omitted variants are in progress; Archiving and Archived are
            // completed.
            PendingBatches     = batches.Count(b => b.Status is BatchStatus.Created or BatchStatus.ScanOmitted);
            InProgressBatches  = batches.Count(b => b.Status is BatchStatus.Open or BatchStatus.OpenOmitted or
                                                                BatchStatus.Closed or BatchStatus.ClosedOmitted);
            CompletedBatches   = batches.Count(b => b.Status is BatchStatus.Archiving or BatchStatus.Archived);

            TotalImages      = batches.Sum(b => b.ActualDocuments);
            TotalPages       = batches.Sum(b => b.ActualPages);
            // A batch counts as exported if its own status is Archiving or Archived, or if its
            // separate ExportStatus is Archived. A batch matching both is still counted once.
            ExportedBatches  = batches.Count(b => b.Status is BatchStatus.Archiving or BatchStatus.Archived ||
                                                  b.ExportStatus == BatchStatus.Archived);

            // Processing records use the same archive statuses plus any batch whose
            // ProcessingStatus is Completed, whatever its batch status is.
            ProcessingRecordsCount = batches.Count(b =>
                b.Status is BatchStatus.Archiving or BatchStatus.Archived ||
                b.ProcessingStatus is ProcessingStatus.Completed);

            // Projects is cleared here and filled one item at a time. Each Add comes after a
            // per-project await, so a bound view sees the list grow while the loop runs.
            Projects.Clear();
            foreach (var project in projects)
            {
                // User names fall back from the related user's display name, to the stored user
                // id, to the literal "system" when both are null.
                var dto = new ProjectDto
                {
                    Id                  = project.Id,
                    Code                = project.Code,
                    Name                = project.Name,
                    ImgFolder           = project.StorageRootPath,
                    OutputPath          = project.OutputPath,
                    BatchNamePattern    = project.BatchNamePattern,
                    CreatedDate         = project.CreatedAt.DateTime,
                    CreatedBy           = project.CreatedByUser?.DisplayName ?? project.CreatedByUserId ?? "system",
                    ModifiedDate        = project.ModifiedAt.DateTime,
                    ModifiedBy          = project.ModifiedByUser?.DisplayName ?? project.ModifiedByUserId ?? "system",
                    BatchCountThreshold = project.BatchCountThreshold,
                    IsActive            = project.IsActive,
                    MinScannerVersion   = project.MinScannerVersion
                };

                var projBatches = batchesByProject[project.Id].ToList();
                dto.BatchCount                = projBatches.Count;

                // The status summary is fetched with one awaited call per project, in sequence. A
                // null summary turns every count below into 0 through the ?? 0 fallbacks.
                var statusSummaryOriginal   = await _batchService.GetBatchStatusCountsOriginalAsync(project.Id);
                var totalOriginal           = statusSummaryOriginal?.Sum(s => s.Count) ?? 0;
                dto.BatchCountToScan          = statusSummaryOriginal?.Where(s => s.Status == RepositoryStatus.Created || s.Status == RepositoryStatus.ScanOmitted).Sum(s => s.Count) ?? 0;
                dto.BatchCountFinalized       = statusSummaryOriginal?.Where(s => s.Status == RepositoryStatus.Final).Sum(s => s.Count) ?? 0;
                dto.BatchCountFinalizedOmitted = statusSummaryOriginal?.Where(s => s.Status == RepositoryStatus.FinalOmitted).Sum(s => s.Count) ?? 0;
                dto.BatchCountArchived        = statusSummaryOriginal?.Where(s => s.Status == RepositoryStatus.Archived).Sum(s => s.Count) ?? 0;

                // Scanned is every batch in the summary minus those still to scan. For example, 10
                // batches with 3 Created or ScanOmitted gives 7 scanned. If the project's
                // dashboard batch list also has 10 entries, the percentage is 70.0.
                dto.ScannedBatchesCount   = totalOriginal - dto.BatchCountToScan;
                // The percentage divides the summary-based count by the number of batches from the
                // dashboard lookup. A project with no batches in that lookup gets 0 instead of a
                // division by zero.
                dto.ScannedBatchesPercent = projBatches.Count > 0
                    ? (dto.ScannedBatchesCount * 100.0 / projBatches.Count)
                    : 0;

                dto.UnprocessedBatchCount         = dto.BatchCountToScan;

                // A project that has an ArchiveId is reached through its ArchivePath, which the
                // null-forgiving operator assumes is set in that case. Otherwise the storage root
                // is used. ApplyFilters relies on this: AccessPath differing from ImgFolder is
                // what marks a project as archived there.
                var isArchived = project.ArchiveId != null;
                dto.AccessPath = isArchived
                    ? project.ArchivePath!
                    : project.StorageRootPath;

                // Browse path: always the true storage root — never the workspace copy
                // (keeps Abrir navigation anchored to the outer project folder)
                dto.ProjectBrowsePath = project.StorageRootPath;

                // Network indicator: IsNetworkPath() only — no IO, no exception risk
                dto.IsNetwork = NetworkPathDetector.IsNetworkPath(dto.AccessPath);

                Projects.Add(dto);
            }

            DeletedProjects.Clear();
            foreach (var project in deletedProjects)
            {
                // Deleted projects are mapped with the same fields as active ones, except
                // MinScannerVersion.
                var dto = new ProjectDto
                {
                    Id                = project.Id,
                    Code              = project.Code,
                    Name              = project.Name,
                    ImgFolder         = project.StorageRootPath,
                    OutputPath        = project.OutputPath,
                    BatchNamePattern  = project.BatchNamePattern,
                    CreatedDate       = project.CreatedAt.DateTime,
                    CreatedBy         = project.CreatedByUser?.DisplayName ?? project.CreatedByUserId ?? "system",
                    ModifiedDate      = project.ModifiedAt.DateTime,
                    ModifiedBy        = project.ModifiedByUser?.DisplayName ?? project.ModifiedByUserId ?? "system",
                    BatchCountThreshold = project.BatchCountThreshold,
                    IsActive          = project.IsActive
                };

                // The same per-project status query and percentage arithmetic as for active
                // projects are applied to deleted ones.
                var statusSummaryActive     = await _batchService.GetBatchStatusCountsOriginalAsync(project.Id);
                var projBatchesDel          = batchesByProject[project.Id].ToList();
                var totalProjBatchesDel     = projBatchesDel.Count;
                var totalOriginalDel        = statusSummaryActive?.Sum(s => s.Count) ?? 0;

                dto.BatchCount                = totalProjBatchesDel;
                dto.BatchCountToScan          = statusSummaryActive?.Where(s => s.Status == RepositoryStatus.Created || s.Status == RepositoryStatus.ScanOmitted).Sum(s => s.Count) ?? 0;
                dto.BatchCountFinalized       = statusSummaryActive?.Where(s => s.Status == RepositoryStatus.Final).Sum(s => s.Count) ?? 0;
                dto.BatchCountFinalizedOmitted = statusSummaryActive?.Where(s => s.Status == RepositoryStatus.FinalOmitted).Sum(s => s.Count) ?? 0;
                dto.BatchCountArchived        = statusSummaryActive?.Where(s => s.Status == RepositoryStatus.Archived).Sum(s => s.Count) ?? 0;

                dto.UnprocessedBatchCount = dto.BatchCountToScan;
                dto.ScannedBatchesCount   = totalOriginalDel - dto.BatchCountToScan;
                dto.ScannedBatchesPercent = totalProjBatchesDel > 0
                    ? (dto.ScannedBatchesCount * 100.0 / totalProjBatchesDel)
                    : 0;

                // Deleted projects prefer the archive path whenever one is set, without checking
                // ArchiveId. Their network flag is always false, so no path detection runs for
                // them.
                dto.AccessPath = project.ArchivePath ?? project.StorageRootPath;
                dto.IsNetwork = false;

                DeletedProjects.Add(dto);
            }

            // Filters are applied only after both collections are rebuilt, so ProjectsView is
            // built from the final Projects list. The folder warning for the new-project form is
            // then rechecked.
            ApplyFilters();
            ValidateImgFolder();
        }

        /// <summary>
        /// Sets ImgFolderError from NewProject.ImgFolder. A blank path clears the error, and a path
        /// that NetworkPathDetector.IsOptimalPath rejects shows the warning it returns. Any other
        /// path clears the error too.
        /// </summary>
        private void ValidateImgFolder()
        {
            if (string.IsNullOrWhiteSpace(NewProject.ImgFolder))
            {
                ImgFolderError = string.Empty;
                return;
            }

            if (!NetworkPathDetector.IsOptimalPath(NewProject.ImgFolder, out var warning))
            {
                // The null-forgiving operator relies on IsOptimalPath always giving a warning when
                // it returns false.
                ImgFolderError = warning!;
                return;
            }

            ImgFolderError = string.Empty;
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task SaveProjectAsync()
        {
            // The message is cleared first so that an error from a previous attempt does not stay
            // on screen after a successful save.
            DialogMessage = string.Empty;

            // Required fields are checked in a fixed order, Code, Name and then image folder. Only
            // the first missing one is reported, and nothing is sent to the service.
            if (string.IsNullOrWhiteSpace(EditingProject.Code))
            {
                DialogMessage = "El código del proyecto es obligatorio.";
                return;
            }

            if (string.IsNullOrWhiteSpace(EditingProject.Name))
            {
                DialogMessage = "El nombre del proyecto es obligatorio.";
                return;
            }

            if (string.IsNullOrWhiteSpace(EditingProject.ImgFolder))
            {
                DialogMessage = "La carpeta de imágenes es obligatoria.";
                return;
            }

            try
            {
                // Blank or whitespace-only output path and batch name pattern are sent as null
                // rather than as empty strings.
                var createDto = new ProjectCreateDto
                {
                    Code = EditingProject.Code,
                    Name = EditingProject.Name,
                    ImgFolder = EditingProject.ImgFolder,
                    OutputPath = string.IsNullOrWhiteSpace(EditingProject.OutputPath) ? null : EditingProject.OutputPath,
                    BatchNamePattern = string.IsNullOrWhiteSpace(EditingProject.BatchNamePattern) ? null : EditingProject.BatchNamePattern,
                    BatchCountThreshold = EditingProject.BatchCountThreshold,
                    IsActive = EditingProject.IsActive
                };

                await _projectService.CreateProjectAsync(createDto);
                // The list is reloaded before the dialog is hidden. If CreateProjectAsync throws
                // InvalidOperationException, the dialog stays open with the service's message in
                // DialogMessage. Other exception types are not caught here.
                await LoadProjectsAsync();
                IsCreateDialogVisible = false;
            }
            catch (InvalidOperationException ex)
            {
                DialogMessage = ex.Message;
            }
        }

        /// <summary>
        /// Runs the same validation and project creation as SaveProjectAsync, then creates a first
        /// batch named "Batch1" in the new project and loads that project's batches.
        /// </summary>
        [RelayCommand]
        private async System.Threading.Tasks.Task SaveAndCreateBatchAsync()
        {
            DialogMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(EditingProject.Code))
            {
                DialogMessage = "El código del proyecto es obligatorio.";
                return;
            }

            if (string.IsNullOrWhiteSpace(EditingProject.Name))
            {
                DialogMessage = "El nombre del proyecto es obligatorio.";
                return;
            }

            if (string.IsNullOrWhiteSpace(EditingProject.ImgFolder))
            {
                DialogMessage = "La carpeta de imágenes es obligatoria.";
                return;
            }

            try
            {
                var createDto = new ProjectCreateDto
                {
                    Code = EditingProject.Code,
                    Name = EditingProject.Name,
                    ImgFolder = EditingProject.ImgFolder,
                    OutputPath = string.IsNullOrWhiteSpace(EditingProject.OutputPath) ? null : EditingProject.OutputPath,
                    BatchNamePattern = string.IsNullOrWhiteSpace(EditingProject.BatchNamePattern) ? null : EditingProject.BatchNamePattern,
                    BatchCountThreshold = EditingProject.BatchCountThreshold,
                    IsActive = EditingProject.IsActive
                };

                // The returned project supplies the id for the batch. If CreateBatchAsync then
                // throws InvalidOperationException, the project stays created, and the error is
                // shown in DialogMessage while the dialog is still open.
                var newProject = await _projectService.CreateProjectAsync(createDto);

                NewBatch = new BatchCreateDto
                {
                    ProjectId = newProject.Id,
                    Name = "Batch1"
                };

                var batch = await _batchService.CreateBatchAsync(NewBatch);
                // Here the dialog is hidden before the reloads, which is the reverse of the order
                // in SaveProjectAsync.
                IsCreateDialogVisible = false;
                await LoadProjectsAsync();
                await LoadBatchesForProjectAsync(newProject.Id);
            }
            catch (InvalidOperationException ex)
            {
                DialogMessage = ex.Message;
            }
        }

        /// <summary>
        /// Creates a project from the NewProject form through the command-based CreateAsync API.
        /// Errors appear in a message box instead of DialogMessage.
        /// </summary>
        [RelayCommand]
        private async System.Threading.Tasks.Task CreateProjectAsync()
        {
            try
            {
                // Null code, name and storage path become empty strings, leaving any rejection of
                // them to the service. Blank output path and owner become null, while
                // BatchNamePattern is passed as it is.
                var command = new RenreLin.Application.Commands.CreateProjectCommand
                {
                    Code = NewProject.Code ?? string.Empty,
                    Name = NewProject.Name ?? string.Empty,
                    StoragePath = NewProject.ImgFolder ?? string.Empty,
                    OutputPath = string.IsNullOrWhiteSpace(NewProject.OutputPath) ? null : NewProject.OutputPath,
                    BatchNamePattern = NewProject.BatchNamePattern,
                    BatchCountThreshold = NewProject.BatchCountThreshold,
                    Owner = string.IsNullOrWhiteSpace(NewProject.Owner) ? null : NewProject.Owner
                };

                await _projectService.CreateAsync(command);

                // The form is replaced only after a successful create, so a failed create keeps
                // what the user typed.
                NewProject = new ProjectDto();
                await LoadProjectsAsync();
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task DeleteProjectAsync(Project? project)
        {
            if (project is null)
                return;

            // Deletion is refused while the project has any batch at all, whether or not the
            // batches hold images. This check runs before the confirmation prompt.
            var batchCount = await _batchService.GetCountByProjectAsync(project.Id);
            if (batchCount > 0)
            {
                MessageBox.Show(
                    "No se puede eliminar el proyecto porque contiene batches. " +
                    "Elimine o mueva los batches primero antes de eliminar el proyecto.",
                    "No se puede eliminar el proyecto",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"¿Estás seguro de que deseas eliminar el proyecto \"{project.Name}\"?",
                "Confirmar eliminación",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes, including closing the box, cancels the delete.
            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                // The Windows user name of the current session is recorded as DeletedBy.
                var command = new RenreLin.Application.Commands.DeleteProjectCommand
                {
                    Id = project.Id,
                    DeletedBy = Environment.UserName
                };

                await _projectService.DeleteAsync(command);
                await LoadProjectsAsync();
            }
            catch (ApplicationException ex)
            {
                MessageBox.Show(ex.Message, "No se puede eliminar el proyecto",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task OpenDeletedProjectsDialogAsync()
        {
            // The dialog is shown before the reload, so it appears at once and its list fills when
            // LoadProjectsAsync finishes.
            IsDeletedProjectsDialogVisible = true;
            await LoadProjectsAsync();
        }

        [RelayCommand]
        private void CloseDeletedProjectsDialog()
        {
            IsDeletedProjectsDialogVisible = false;
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task RestoreProjectAsync(Project? project)
        {
            if (project is null)
                return;

            var result = MessageBox.Show(
                $"¿Estás seguro de que deseas restaurar el proyecto \"{project.Name}\"?",
                "Confirmar restauración",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            // Restores with okToClose set to false and records the current Windows user. No
            // exception is caught, so a failure skips the reload.
            await _projectService.RestoreAsync(project.Id, okToClose: false, restoredBy: Environment.UserName);
            await LoadProjectsAsync();
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task PermanentlyDeleteProjectAsync(Project? project)
        {
            if (project is null)
                return;

            // Uses a stronger, warning-icon confirmation than the normal delete, since the prompt
            // says the action cannot be undone.
            var result = MessageBox.Show(
                $"¿Estás seguro de que deseas eliminar permanentemente el proyecto \"{project.Name}\"? Esta acción no se puede deshacer.",
                "Confirmar eliminación permanente",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            var command = new RenreLin.Application.Commands.PermanentlyDeleteProjectCommand
            {
                Id = project.Id,
                DeletedBy = Environment.UserName
            };

            await _projectService.PermanentlyDeleteAsync(command);
            await LoadProjectsAsync();
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task EmptyDeletedProjectsAsync()
        {
            // With nothing to delete, an information box is shown and no confirmation is asked.
            if (DeletedProjects.Count == 0)
            {
                MessageBox.Show("No hay proyectos eliminados para borrar.", "Información",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show(
                $"¿Estás seguro de que deseas eliminar permanentemente {DeletedProjects.Count} proyecto(s)? Esta acción no se puede deshacer.",
                "Confirmar eliminación masiva",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            // The loop works on a snapshot because each delete awaits. Another LoadProjectsAsync
            // could clear DeletedProjects in the meantime, and changing a collection while it is
            // enumerated directly would throw. With no try/catch, the first failed delete stops
            // the remaining ones and skips the reload.
            foreach (var project in DeletedProjects.ToList())
            {
                var command = new RenreLin.Application.Commands.PermanentlyDeleteProjectCommand
                {
                    Id = project.Id,
                    DeletedBy = Environment.UserName
                };

                await _projectService.PermanentlyDeleteAsync(command);
            }

            await LoadProjectsAsync();
        }

        /// <summary>
        /// Creates the batch in NewBatch under the selected project, after checking that the
        /// project's batch names do not already include this one.
        /// </summary>
        [RelayCommand]
        private async System.Threading.Tasks.Task SaveBatchAsync()
        {
            if (SelectedProjectForBatch is null)
            {
                MessageBox.Show("Debe seleccionar un proyecto para el batch.");
                return;
            }

            // The duplicate check calls the batch service before creating. A blank name is not
            // rejected here and goes to the service as it is.
            var exists = await _batchService.ExistsByNameAsync(SelectedProjectForBatch.Id, NewBatch.Name);
            if (exists)
            {
                MessageBox.Show($"El código '{NewBatch.Name}' ya existe en el proyecto '{SelectedProjectForBatch.Name}'. Use uno diferente.", "Código duplicado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // ProjectId is copied from the selection at save time, so changing the combo after
                // the dialog opened still targets the chosen project.
                NewBatch.ProjectId = SelectedProjectForBatch.Id;
                await _batchService.CreateBatchAsync(NewBatch);
                IsCreateBatchDialogVisible = false;
                // Projects are reloaded so that batch counts and percentages include the new
                // batch, and then the selected project's batch list is reloaded.
                await LoadProjectsAsync();
                await LoadBatchesForProjectAsync(SelectedProjectForBatch.Id);
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Does the same as SaveBatchAsync, adds a check that the name is not blank, and finally
        /// opens the scan workspace for the created batch.
        /// </summary>
        [RelayCommand]
        private async System.Threading.Tasks.Task SaveAndOpenBatchAsync()
        {
            if (SelectedProjectForBatch is null)
            {
                MessageBox.Show("Debe seleccionar un proyecto para el batch.");
                return;
            }

            if (string.IsNullOrWhiteSpace(NewBatch.Name))
            {
                MessageBox.Show("El nombre del batch es obligatorio.");
                return;
            }

            var exists = await _batchService.ExistsByNameAsync(SelectedProjectForBatch.Id, NewBatch.Name);
            if (exists)
            {
                MessageBox.Show($"El nombre '{NewBatch.Name}' ya existe en el proyecto '{SelectedProjectForBatch.Name}'. Use uno diferente.", "Nombre duplicado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                NewBatch.ProjectId = SelectedProjectForBatch.Id;
                var batch = await _batchService.CreateBatchAsync(NewBatch);
                IsCreateBatchDialogVisible = false;
                await LoadProjectsAsync();
                await LoadBatchesForProjectAsync(SelectedProjectForBatch.Id);
                // The workspace opens only after both reloads finish. An InvalidOperationException
                // from creation or from opening the workspace is shown in a message box.
                await OpenScanWorkspaceAsync(batch);
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Creates a batch without checking for a duplicate name. With no selected project it
        /// returns silently without telling the user.
        /// </summary>
        [RelayCommand]
        private async System.Threading.Tasks.Task CreateBatchAsync()
        {
            if (SelectedProjectForBatch is null)
                return;

            if (string.IsNullOrWhiteSpace(NewBatch.Name))
            {
                MessageBox.Show("El nombre del batch es obligatorio.");
                return;
            }

            NewBatch.ProjectId = SelectedProjectForBatch.Id;
            await _batchService.CreateBatchAsync(NewBatch);

            // NewBatch is reset so the next batch starts empty. Only the batch list is reloaded,
            // so project counters stay as they were until the next LoadProjectsAsync.
            NewBatch = new BatchCreateDto();
            await LoadBatchesForProjectAsync(SelectedProjectForBatch.Id);
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task DeleteBatchAsync(Batch? batch)
        {
            if (batch is null)
                return;

            // The project's batch list is reloaded using the deleted batch's own ProjectId, not
            // the current selection.
            await _batchService.DeleteBatchAsync(batch.Id);
            await LoadBatchesForProjectAsync(batch.ProjectId);
        }

        [RelayCommand]
        private void OpenEditProjectDialog(Project? project)
        {
            if (project is null)
                return;

            // Values are copied into the existing EditingProject instance instead of replacing it,
            // so bindings to that object stay attached.
            EditingProject.Id = project.Id;
            EditingProject.Code = project.Code;
            EditingProject.Name = project.Name;
            EditingProject.ImgFolder = project.StorageRootPath;
            EditingProject.OutputPath = project.OutputPath;
            EditingProject.BatchNamePattern = project.BatchNamePattern;
            EditingProject.BatchCountThreshold = project.BatchCountThreshold;
            EditingProject.IsActive = project.IsActive;
            EditingProject.Owner = project.Owner;

            // The original storage path is kept so that UpdateProjectAsync can tell whether the
            // user changed it.
            OriginalImgFolder = project.StorageRootPath;
            IsEditDialogVisible = true;
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task CreateBatchForProjectAsync(Project? project)
        {
            if (project is null)
                return;

            // The combo uses ProjectDto items, so the matching DTO is looked up by id. A project
            // not in Projects leaves the selection null. Setting it also starts a background batch
            // load through OnSelectedProjectForBatchChanged, and the awaited load below makes sure
            // the list is ready before the dialog shows.
            SelectedProjectForBatch = Projects.FirstOrDefault(p => p.Id == project.Id);
            NewBatch = new BatchCreateDto { ProjectId = project.Id };
            await LoadBatchesForProjectAsync(project.Id);
            IsCreateBatchDialogVisible = true;
        }

        /// <summary>
        /// Changes a project's storage root straight from the list with a folder picker. It runs
        /// synchronously, blocking on each async call with GetAwaiter().GetResult().
        /// </summary>
        [RelayCommand]
        private void ChangeProjectStorageQuick(Project? project)
        {
            if (project is null)
                return;

            // FolderBrowserDialog is a Windows Forms type, so on any other OS the command stops
            // here with an information message.
            if (!OperatingSystem.IsWindows())
            {
                MessageBox.Show(
                    "Esta función solo está disponible en Windows.",
                    "Función no disponible",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // ── 1. Preflight ─────────────────────────────────────────────────────
            // Read authoritative counts from DB before opening/committing anything.
            var batchCount = _batchRepo.GetCountByProjectAsync(project.Id)
                                       .GetAwaiter().GetResult();
            var hasImages  = _batchRepo.GetTotalDocumentCountByProjectAsync(project.Id)
                                       .GetAwaiter().GetResult() > 0;

            // Both conditions must hold to block the change. A project with no batches, or with
            // batches that hold no documents, may move. For example, 3 empty batches give a total
            // of 0, so the picker still opens.
            if (batchCount > 0 && hasImages)
            {
                MessageBox.Show(
                    $"El proyecto \"{project.Name}\" tiene {batchCount} batch(es) con imágenes " +
                    "y no puede cambiar de ruta de almacenamiento.\n\n" +
                    "Para redirigirlo: en el módulo de escaneo mueva las imágenes " +
                    "usando el botón \"Mover imágenes a…\" de cada batch. " +
                    "Los batches vacíos no bloquean este cambio.",
                    "Cambio de ruta no disponible",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // ── 2. Open folder picker and save ───────────────────────────────────
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description       = $"Nueva carpeta de almacenamiento para \"{project.Name}\"",
                SelectedPath      = project.StorageRootPath,
                UseDescriptionForTitle = true
            };

            // Cancelling the picker leaves the project unchanged.
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            // Durability check first: if the path cannot accept "!!!.pgi" drops,
            // auto-create cannot work and must be disabled on the project.
            var wasAutoCreate = project.AutoCreateBatchesFromImages;
            // The durability check runs on the chosen folder before saving. On failure it switches
            // auto-create off on the passed-in project object itself, before and whether or not
            // the update below succeeds.
            if (!RenreLin.Domain.Services.ImageDropAutoCreateService.IsProjectPathDurable(dialog.SelectedPath))
            {
                project.AutoCreateBatchesFromImages = false;
                MessageBox.Show(
                    $"La carpeta no pudo aceptar el archivo centinela \"!!!.pgi\" con escritura durable.\n" +
                    "La creación automática de batches a partir de imágenes caídas ha sido " +
                    "desactivada para este proyecto.",
                    "Auto-creación desactivada",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // Every other field is copied from the current project so that the update changes only
            // the storage path and possibly the auto-create flag.
            var updateCommand = new RenreLin.Application.Commands.UpdateProjectCommand
            {
                Id                         = project.Id,
                Code                       = project.Code,
                Name                       = project.Name,
                StoragePath                = dialog.SelectedPath,
                OutputPath                 = project.OutputPath,
                BatchNamePattern           = project.BatchNamePattern,
                BatchCountThreshold        = project.BatchCountThreshold,
                IsActive                   = project.IsActive,
                Owner                      = project.Owner,
                ChangedBy                  = Environment.UserName,
                OkToClose                  = false,
                // Auto-create stays on only if it was on and the new path is durable.
                AutoCreateBatchesFromImages = wasAutoCreate && project.AutoCreateBatchesFromImages
            };

            try
            {
                // Any exception from the update is caught below and shown as an error box. The
                // reload is not awaited, so its own exceptions are not caught here.
                _projectService.UpdateAsync(updateCommand).GetAwaiter().GetResult();
                _ = LoadProjectsAsync(); // Fire and forget
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    $"No se pudo actualizar el proyecto.\n\nError: {ex.Message}",
                    "Error al guardar",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void CopyProjectCode(Project? project)
        {
            if (project is null)
                return;

            // Puts the project code on the system clipboard as plain text.
            System.Windows.Clipboard.SetText(project.Code);
        }

        [RelayCommand]
        private void CloseEditProjectDialog()
        {
            IsEditDialogVisible = false;
        }

        /// <summary>
        /// Runs when the generated SelectedProjectForBatch property changes value. A null
        /// selection, such as the reset in OpenCreateBatchDialog, loads nothing. The load is
        /// started without awaiting, so its errors are not observed here.
        /// </summary>
        partial void OnSelectedProjectForBatchChanged(ProjectDto? value)
        {
            if (value is not null)
            {
                _ = LoadBatchesForProjectAsync(value.Id);
            }
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task UpdateProjectAsync()
        {
            DialogMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(EditingProject.Code))
            {
                DialogMessage = "El código del proyecto es obligatorio.";
                return;
            }

            if (string.IsNullOrWhiteSpace(EditingProject.Name))
            {
                DialogMessage = "El nombre del proyecto es obligatorio.";
                return;
            }

            if (string.IsNullOrWhiteSpace(EditingProject.ImgFolder))
            {
                DialogMessage = "La carpeta de imágenes es obligatoria.";
                return;
            }

            // ── Block storage path change if the project has ACTUAL images ──────────
            // Uses the authoritative COUNT(*) query (GetTotalDocumentCountByProjectAsync)
            // instead of the cached batch.ActualDocuments field.
            var pathChanged = !string.Equals(
                EditingProject.ImgFolder?.TrimEnd('\\', '/'),
                OriginalImgFolder?.TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);

            if (pathChanged)
            {
                // The document count is queried only when the path changed. The batch count is
                // fetched only to build the message when images exist. A project whose batches are
                // all empty can still move its path.
                var totalImages = await _batchRepo.GetTotalDocumentCountByProjectAsync(EditingProject.Id);

                if (totalImages > 0)
                {
                    var batchCount = await _batchRepo.GetCountByProjectAsync(EditingProject.Id);
                    DialogMessage =
                        $"No se puede cambiar la ruta de almacenamiento: el proyecto tiene {batchCount} batch(es) " +
                        $"con {totalImages} imagen(es). Elimine los batches primero o realice una migración manual.";
                    return;
                }
            }

            try
            {
                // The update DTO carries the edited fields with blank optional paths turned into
                // null. A service InvalidOperationException keeps the dialog open with the message
                // shown.
                var updateDto = new ProjectUpdateDto
                {
                    Id = EditingProject.Id,
                    Code = EditingProject.Code,
                    Name = EditingProject.Name,
                    ImgFolder = EditingProject.ImgFolder,
                    OutputPath = string.IsNullOrWhiteSpace(EditingProject.OutputPath) ? null : EditingProject.OutputPath,
                    BatchNamePattern = string.IsNullOrWhiteSpace(EditingProject.BatchNamePattern) ? null : EditingProject.BatchNamePattern,
                    BatchCountThreshold = EditingProject.BatchCountThreshold,
                    IsActive = EditingProject.IsActive
                };

                await _projectService.UpdateProjectAsync(updateDto);
                await LoadProjectsAsync();
                IsEditDialogVisible = false;
            }
            catch (InvalidOperationException ex)
            {
                DialogMessage = ex.Message;
            }
        }

        [RelayCommand]
        private void OpenEditBatchDialog(Batch? batch)
        {
            if (batch is null)
                return;

            // Fields are copied into the existing EditingBatch instance, as is done for projects,
            // and then the edit dialog is shown.
            EditingBatch.Id = batch.Id;
            EditingBatch.Name = batch.Name;
            EditingBatch.Note = batch.Note;
            EditingBatch.BatchIdentifier = batch.BatchIdentifier;
            EditingBatch.AcquisitionMode = batch.AcquisitionMode;
            IsEditBatchDialogVisible = true;
        }

        [RelayCommand]
        private void CloseEditBatchDialog()
        {
            IsEditBatchDialogVisible = false;
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task UpdateBatchAsync()
        {
            DialogMessage = string.Empty;

            try
            {
                var updateDto = new BatchUpdateDto
                {
                    Id = EditingBatch.Id,
                    Name = EditingBatch.Name,
                    Note = EditingBatch.Note,
                    BatchIdentifier = EditingBatch.BatchIdentifier,
                    AcquisitionMode = EditingBatch.AcquisitionMode
                };

                // After the update, the batch list is reloaded only when a project is selected for
                // batches. The dialog closes either way, unless InvalidOperationException is
                // thrown.
                await _batchService.UpdateBatchAsync(updateDto);

                if (SelectedProjectForBatch is not null)
                {
                    await LoadBatchesForProjectAsync(SelectedProjectForBatch.Id);
                }

                IsEditBatchDialogVisible = false;
            }
            catch (InvalidOperationException ex)
            {
                DialogMessage = ex.Message;
            }
        }

        [RelayCommand]
        private void NavigateToScanWorkspace(Batch? batch)
        {
            if (batch is null)
                return;

            // Block batches that are closed/archived/omitted.
            if (batch.IsClosedForEditing)
                return;

            _ = OpenScanWorkspaceAsync(batch);
        }

        [RelayCommand]
        private void NavigateToProcessingWorkspace(Batch? batch)
        {
            if (batch is null)
                return;

            // Processing requires the opposite of scanning: only batches closed for editing may
            // enter, and open ones get an information message.
            if (!batch.IsClosedForEditing)
            {
                MessageBox.Show(
                    "El batch debe estar cerrado para Procesar.",
                    "Batch no cerrado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            _ = OpenProcessingWorkspaceAsync(batch);
        }

        [RelayCommand]
        private void OpenStorageFolder()
        {
            var folder = EditingProject.ImgFolder;

            // The folder comes from the edit form, not from a list item. A blank path or one that
            // does not exist on disk shows a message instead of launching Explorer.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                MessageBox.Show("No se encontró la carpeta de almacenamiento.");
                return;
            }

            var startInfo = new ProcessStartInfo("explorer.exe");
            // ArgumentList passes the folder as a single argument and escapes it, so paths with
            // spaces need no manual quoting.
            startInfo.ArgumentList.Add(folder);
            Process.Start(startInfo);
        }

        [RelayCommand]
        private void DoubleClickBatch(Batch? batch)
        {
            // The closed-batch check is repeated here, so a double-click on a closed batch does
            // nothing before NavigateToScanWorkspace is called.
            if (batch is null || batch.IsClosedForEditing)
                return;

            NavigateToScanWorkspace(batch);
        }

        partial void OnSearchTextChanged(string value)
        {
            // The latest text is stored in pendingSearch, which ApplyFilters reads. Stopping and
            // restarting the timer starts its interval again on every change.
            pendingSearch = value;
            searchDebounceTimer.Stop();
            searchDebounceTimer.Start();
        }

        private void PerformSearch()
        {
            // The timer is stopped so that it does not fire again until the search text changes
            // once more. Both the blank and the non-blank case end in a full ApplyFilters pass.
            searchDebounceTimer.Stop();

            if (string.IsNullOrWhiteSpace(pendingSearch))
            {
                ApplyFilters();
                return;
            }

            ApplyFilters();
        }

        private void ApplyFilters()
        {
            // ArchiveFilter "active" keeps projects whose AccessPath is still their image folder,
            // and "archived" keeps those whose AccessPath differs. Any other value keeps all
            // projects. DeletedProjects is never filtered here.
            var filtered = Projects.Where(p =>
            {
                if (ArchiveFilter == "active")
                    return p.AccessPath == p.ImgFolder;
                
                if (ArchiveFilter == "archived")
                    return p.AccessPath != p.ImgFolder;
                
                return true;
            }).ToList();

            // With no search text, ProjectsView is rebuilt from the archive-filtered list alone.
            if (string.IsNullOrWhiteSpace(pendingSearch))
            {
                ProjectsView.Clear();
                foreach (var p in filtered)
                {
                    ProjectsView.Add(p);
                }
                return;
            }

            // Matching is a case-insensitive substring test made by lowercasing both sides. For
            // example, "abc" matches a code "XABC1". Output path and batch name pattern are
            // checked only when not null, while code, name, image folder and user names are read
            // directly.
            var searchLower = pendingSearch.ToLower();
            var searched = filtered.Where(p =>
                p.Code.ToLower().Contains(searchLower) ||
                p.Name.ToLower().Contains(searchLower) ||
                (p.OutputPath != null && p.OutputPath.ToLower().Contains(searchLower)) ||
                (p.BatchNamePattern != null && p.BatchNamePattern.ToLower().Contains(searchLower)) ||
                p.ImgFolder.ToLower().Contains(searchLower) ||
                p.CreatedBy.ToLower().Contains(searchLower) ||
                p.ModifiedBy.ToLower().Contains(searchLower)
            ).ToList();

            // ProjectsView is cleared and refilled rather than replaced, so views bound to the
            // same collection instance see the change.
            ProjectsView.Clear();
            foreach (var p in searched)
            {
                ProjectsView.Add(p);
            }
        }
    }
}
