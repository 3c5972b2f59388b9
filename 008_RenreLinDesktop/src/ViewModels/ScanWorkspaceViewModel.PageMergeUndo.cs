/*
 * Undoes and redoes a merge of a back page into its front page, using a snapshot taken when the
 * merge was made. A merge takes one of two shapes. When DeleteBackPage is set, the front page took
 * the merged image and the back page was deleted. Otherwise a separate merged page was created
 * under CapturedNewPageId. Each direction changes page rows through the repository, then applies a
 * stored page order, reloads the batch's pages and reselects the front page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Imaging;
using RenreLin.Ocr.Abstractions;
using RenreLin.Persistence.Repositories;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    // ── Front/back merge undo and redo ───────────────────────────────────────

    /// <summary>
    /// State captured when a back page is merged into its front page, kept so the
    /// merge can be undone and redone.
    /// </summary>
    private sealed class PageMergeState
    {
        public Guid DocumentId { get; init; }
        public Guid BatchId { get; init; }
        public Guid FrontId { get; init; }
        public Guid BackId { get; init; }
        public bool DeleteBackPage { get; init; }
        /// <summary>
        /// Undo never reads FrontPage; redo uses its Dpi and ColorMode when it re-creates the
        /// merged page, so it must be set whenever a new page id is captured.
        /// </summary>
        public Page FrontPage { get; init; } = null!;

        /// <summary>
        /// The front page's paths, size and page number from before the merge, which undo writes
        /// back.
        /// </summary>
        public string? FrontOldOriginal { get; init; }
        public string? FrontOldProcessed { get; init; }
        public string? FrontOldThumbnail { get; init; }
        public int FrontOldWidth { get; init; }
        public int FrontOldHeight { get; init; }
        public int FrontOldPageNumber { get; init; }

        /// <summary>
        /// The back page's values from before the merge, used to restore it when undo undeletes it.
        /// </summary>
        public string? BackOldOriginal { get; init; }
        public string? BackOldProcessed { get; init; }
        public string? BackOldThumbnail { get; init; }
        public int BackOldWidth { get; init; }
        public int BackOldHeight { get; init; }
        public int BackOldPageNumber { get; init; }

        /// <summary>
        /// OldOrderIds is the page order applied at the end of undo, and NewOrderIds the order
        /// applied at the end of redo.
        /// </summary>
        public List<Guid> OldOrderIds { get; init; } = new();
        public List<Guid> NewOrderIds { get; init; } = new();

        /// <summary>
        /// This is null when the merge created no separate page. The path, thumbnail and size below
        /// are the merged image, which redo writes onto the front page or the re-created page.
        /// </summary>
        public Guid? CapturedNewPageId { get; init; }
        public string? CapturedMergedPath { get; init; }
        public string? CapturedMergedThumb { get; init; }
        public int CapturedMergedWidth { get; init; }
        public int CapturedMergedHeight { get; init; }
    }

    /// <summary>Reverts a merge: removes the merged page and restores front and back pages.</summary>
    private async Task UndoPageMergeAsync(PageMergeState state)
    {
        if (state.CapturedNewPageId is Guid newPageId)
        {
            // The merged page is deleted and then purged by id, so a later redo can find it
            // missing and add it again with the same id.
            await _pageRepository.DeleteAsync(newPageId, default);
            await _pageRepository.PurgeDeletedByIdsAsync(new[] { newPageId }, default);
        }

        if (state.DeleteBackPage)
        {
            var front = await _pageRepository.GetByIdAsync(state.FrontId, default);
            if (front is not null)
            {
                front.OriginalFilePath = state.FrontOldOriginal;
                front.ProcessedFilePath = state.FrontOldProcessed;
                front.ThumbnailPath = state.FrontOldThumbnail;
                front.Width = state.FrontOldWidth;
                front.Height = state.FrontOldHeight;
                front.PageNumber = state.FrontOldPageNumber;
                await _pageRepository.UpdateAsync(front, default);
            }

            // The back page was deleted by the merge, so it is looked up in the document's page
            // list rather than by GetByIdAsync, then has IsDeleted and DeletedAt cleared.
            var pages = await _pageRepository.GetByDocumentIdAsync(state.DocumentId, true, default);
            var back = pages.FirstOrDefault(p => p.Id == state.BackId);
            if (back is not null)
            {
                back.OriginalFilePath = state.BackOldOriginal;
                back.ProcessedFilePath = state.BackOldProcessed;
                back.ThumbnailPath = state.BackOldThumbnail;
                back.Width = state.BackOldWidth;
                back.Height = state.BackOldHeight;
                back.PageNumber = state.BackOldPageNumber;
                back.IsDeleted = false;
                back.DeletedAt = null;
                await _pageRepository.UpdateAsync(back, default);
            }
        }

        // The old order is applied only after the back page is live again, so it can take back its
        // place beside the front page.
        await _pageRepository.ReorderPagesAsync(state.DocumentId, state.OldOrderIds, default);
        await LoadPagesAsync(state.BatchId);
        // If the front page is not in the reloaded list, the current selection is kept.
        SelectedPage = Pages.FirstOrDefault(p => p.Id == state.FrontId) ?? SelectedPage;
    }

    /// <summary>Applies a merge again after it has been undone.</summary>
    private async Task RedoPageMergeAsync(PageMergeState state)
    {
        if (state.DeleteBackPage)
        {
            var front = await _pageRepository.GetByIdAsync(state.FrontId, default);
            if (front is not null)
            {
                front.OriginalFilePath = state.CapturedMergedPath;
                // The processed path is cleared rather than restored, because the snapshot holds
                // only the merged original and its thumbnail.
                front.ProcessedFilePath = null;
                front.ThumbnailPath = state.CapturedMergedThumb;
                front.Width = state.CapturedMergedWidth;
                front.Height = state.CapturedMergedHeight;
                await _pageRepository.UpdateAsync(front, default);
            }

            // The back page is only deleted here, not purged, so a later undo can still find and
            // undelete it.
            await _pageRepository.DeleteAsync(state.BackId, default);
        }
        else if (state.CapturedNewPageId is Guid mergedPageId)
        {
            // If the page is missing it is re-added with pending OCR and QC. If it is soft-deleted
            // it is undeleted. If it is already live it is left unchanged.
            var pages = await _pageRepository.GetByDocumentIdAsync(state.DocumentId, true, default);
            var existing = pages.FirstOrDefault(p => p.Id == mergedPageId);
            if (existing is null)
            {
                await _pageRepository.AddAsync(new Page
                {
                    Id = mergedPageId,
                    DocumentId = state.DocumentId,
                    OriginalFilePath = state.CapturedMergedPath,
                    ProcessedFilePath = null,
                    ThumbnailPath = state.CapturedMergedThumb,
                    Width = state.CapturedMergedWidth,
                    Height = state.CapturedMergedHeight,
                    Dpi = state.FrontPage.Dpi,
                    ColorMode = state.FrontPage.ColorMode,
                    OcrStatus = OcrStatus.Pending,
                    QcStatus = QcStatus.Pending
                }, default);
            }
            else if (existing.IsDeleted)
            {
                existing.IsDeleted = false;
                existing.DeletedAt = null;
                await _pageRepository.UpdateAsync(existing, default);
            }
        }

        // The new order is applied last, once the merged page exists, so it can be placed in the
        // sequence.
        await _pageRepository.ReorderPagesAsync(state.DocumentId, state.NewOrderIds, default);
        await LoadPagesAsync(state.BatchId);
        SelectedPage = Pages.FirstOrDefault(p => p.Id == state.FrontId) ?? SelectedPage;
    }
}
