/*
 * Reacts to changes of the generated observable properties. Most filter changes reset CurrentPage
 * to 1 and start LoadDocumentsAsync without awaiting it. The project filter is the exception: it
 * reloads that project's batches. The quick filter and the three status dropdowns keep each other
 * in step through the _isUpdatingQuickFilter flag, and the select-all checkbox pushes its state to
 * every row under _isUpdatingSelection.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;

namespace RenreLin.ViewModels;

public partial class DocumentsViewModel : ObservableObject, IDisposable
{
    #region Properties

    #endregion
    #region Partial Methods

    partial void OnSelectedDocumentChanged(DocumentViewModelItem? value)
    {
        RefreshActionState();
        // The details load is started without awaiting it, so the property setter returns at once.
        // Its errors are not observed here.
        _ = LoadDocumentDetailsAsync(value?.Document);
    }

    partial void OnSelectedProjectFilterChanged(Project? value)
    {
        CurrentPage = 1;
        // Only the batch list is reloaded here. Changing the project does not start a document
        // load directly.
        _ = LoadBatchesForSelectedProjectAsync(value);
    }

    partial void OnSelectedBatchFilterChanged(Batch? value)
    {
        CurrentPage = 1;
        _ = LoadDocumentsAsync();
    }

    partial void OnSelectedDocTypeFilterChanged(string? value)
    {
        CurrentPage = 1;
        _ = LoadDocumentsAsync();
    }

    partial void OnSelectedOcrStatusFilterChanged(OcrStatus? value)
    {
        // The sync is skipped while SetQuickFilterAsync is writing the dropdowns. Without this
        // check, its own writes would overwrite the quick filter it is applying.
        if (!_isUpdatingQuickFilter)
        {
            SyncQuickFilterFromDropdowns();
        }
        CurrentPage = 1;
        _ = LoadDocumentsAsync();
    }

    partial void OnSelectedQcStatusFilterChanged(QcStatus? value)
    {
        if (!_isUpdatingQuickFilter)
        {
            SyncQuickFilterFromDropdowns();
        }
        CurrentPage = 1;
        _ = LoadDocumentsAsync();
    }

    partial void OnSelectedRepoStatusFilterChanged(RepositoryStatus? value)
    {
        if (!_isUpdatingQuickFilter)
        {
            SyncQuickFilterFromDropdowns();
        }
        CurrentPage = 1;
        _ = LoadDocumentsAsync();
    }

    partial void OnSearchTagTextChanged(string value)
    {
        CurrentPage = 1;
        _ = LoadDocumentsAsync();
    }

    partial void OnSelectedFormatFilterChanged(string? value)
    {
        CurrentPage = 1;
        _ = LoadDocumentsAsync();
    }

    partial void OnDateFromFilterChanged(DateTime? value)
    {
        // A start date later than the end date clears the end date; only the day parts are
        // compared. For example, a start of the 10th against an end of the 5th clears the end.
        // Clearing the end runs OnDateToFilterChanged, which starts its own load as well.
        if (value.HasValue && DateToFilter.HasValue && value.Value.Date > DateToFilter.Value.Date)
        {
            DateToFilter = null;
        }
        OnPropertyChanged(nameof(HasDateFilter));
        CurrentPage = 1;
        _ = LoadDocumentsAsync();
    }

    partial void OnDateToFilterChanged(DateTime? value)
    {
        if (value.HasValue && DateFromFilter.HasValue && value.Value.Date < DateFromFilter.Value.Date)
        {
            DateFromFilter = null;
        }
        OnPropertyChanged(nameof(HasDateFilter));
        CurrentPage = 1;
        _ = LoadDocumentsAsync();
    }

    partial void OnCurrentQuickFilterChanged(string? value)
    {
        // SetQuickFilterAsync raises this flag while it writes the dropdowns, so the quick filter
        // is not applied a second time from inside that method.
        if (_isUpdatingQuickFilter)
        {
            return;
        }
        _ = SetQuickFilterAsync(value);
    }

    partial void OnIsAllSelectedChanged(bool value)
    {
        // The flag stops the loop below from running again while a selection update is already in
        // progress.
        if (_isUpdatingSelection)
            return;

        if (Documents == null || Documents.Count == 0)
            return;

        _isUpdatingSelection = true;
        try
        {
            foreach (var item in Documents)
            {
                item.IsSelected = value;
            }
            // The count assumes every row on the current page was set in the loop: either all of
            // them or none.
            SelectedCount = value ? Documents.Count : 0;
            RefreshActionState();
        }
        finally
        {
            _isUpdatingSelection = false;
        }
    }

    partial void OnSelectedPageSizeChanged(int value)
    {
        CurrentPage = 1;
        _ = LoadDocumentsAsync();
    }

    partial void OnSelectedVersionChanged(DocumentVersion? value) =>
        _ = LoadVersionFilesAsync(value);

    partial void OnSelectedPageChanged(RenreLin.Domain.Entities.Page? value) =>
        _ = LoadPageDetailsAsync(value);

    #endregion
}
