/*
 * Holds the export-configuration side of the scan workspace view model: commands that seed export
 * state from a page or document context, apply named presets and choose the output folder, plus
 * the logic that turns the chosen scope into a concrete page list. PrepareExport stores the
 * selected pages and document node in shared fields, resets counts, file name, scope and
 * packaging, then raises change notifications. ResolveTargetPagesForCurrentScope later reads those
 * fields, so PrepareExport must run before any scope-based resolution. The summary preview and the
 * preset logic both derive their numbers from that resolved page list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Context-menu export for one page. When the clicked page is itself checked and more than one
    /// page is checked, the whole checked set is exported; otherwise only the clicked page is. For
    /// example, with A, B and C checked, invoking on B exports all three, while invoking on an
    /// unchecked D exports D alone.
    /// </summary>
    [RelayCommand]
    public void ExportSpecificPage(PageViewModel pageVm)
    {
        if (SelectedProject == null || SelectedBatch == null) return;

        var targetVm = pageVm ?? SelectedPage;
        if (targetVm == null) return;

        var activePages = Pages.Where(p => p.IsSelectedForProcessing && !p.IsDeleted).Select(p => p.Page).ToList();
        List<Page> resolvedSelected = (targetVm.IsSelectedForProcessing && activePages.Count > 1)
            ? activePages
            : new List<Page> { targetVm.Page };

        // Uses the document that owns the target page, falling back to the currently selected
        // document node when no document contains it.
        var targetDocNode = Documents.FirstOrDefault(d => d.Pages.Any(p => p.Id == targetVm.Id)) ?? SelectedDocumentNode;
        PrepareExport(resolvedSelected, targetDocNode, ExportScope.SelectedPages);

        // Runs after PrepareExport on purpose, because PrepareExport overwrites the merged file
        // name and may reset packaging to PerDocument. A single-page export is forced into one
        // merged file named after that page, and the name is kept only if ResolvePageFileName
        // returns non-blank text.
        if (resolvedSelected.Count == 1)
        {
            SelectedExportPackagingMode = ExportPackagingMode.MergedSingleFile;
            string suggestedName = ResolvePageFileName(targetVm.Page, 0, 1);
            if (!string.IsNullOrWhiteSpace(suggestedName))
            {
                ExportMergedFileName = suggestedName;
            }
        }

        // The flag is set before the dialog event is raised, so handlers can tell this export was
        // prepared by the context command.
        IsExportPreparedByContextCommand = true;
        RequestShowExportDialog?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stores the key even when it matches no case below; an unknown key then changes nothing else
    /// but still refreshes the preview.
    /// </summary>
    [RelayCommand]
    public void ApplyExportPreset(string presetKey)
    {
        if (string.IsNullOrWhiteSpace(presetKey)) return;
        SelectedExportPresetKey = presetKey;

        var loc = LocalizationService.Instance;
        // Computed before the switch from the current scope; only the EditableOffice preset reads
        // it, choosing per-document packaging when more than one document is involved.
        bool hasMultipleDocuments = CountDistinctDocumentsInCurrentScope() > 1;

        switch (presetKey)
        {
            case "StandardArchive":
                SelectedExportDocumentFormat = loc["Scv.S087"];
                SelectedExportPackagingMode = ExportPackagingMode.PerDocument;
                SelectedExportMetadataFormat = "CSV";
                PublishToRepository = true;
                ExportOcrTextFiles = false;
                SelectedExportDpi = 300;
                break;
            case "PdfAArchive":
                SelectedExportDocumentFormat = loc["Scv.S076"];
                SelectedExportPackagingMode = ExportPackagingMode.PerDocument;
                SelectedExportMetadataFormat = "JSON";
                PublishToRepository = true;
                ExportOcrTextFiles = false;
                EnablePdfSecurity = false;
                SelectedExportDpi = 300;
                break;
            case "MergedBatchPdf":
                SelectedExportDocumentFormat = loc["Scv.S087"];
                SelectedExportPackagingMode = ExportPackagingMode.MergedSingleFile;
                SelectedExportMetadataFormat = "None";
                PublishToRepository = true;
                ExportOcrTextFiles = false;
                break;
            case "EditableOffice":
                SelectedExportDocumentFormat = loc["Scv.S133"];
                SelectedExportPackagingMode = hasMultipleDocuments ? ExportPackagingMode.PerDocument : ExportPackagingMode.MergedSingleFile;
                SelectedExportMetadataFormat = "Excel (.xlsx)";
                PublishToRepository = true;
                ExportOcrTextFiles = true;
                break;
            case "SeparateImages":
                SelectedExportDocumentFormat = loc["Scv.S218"];
                SelectedExportPackagingMode = ExportPackagingMode.PerPage;
                SelectedExportMetadataFormat = "None";
                PublishToRepository = false;
                ExportOcrTextFiles = false;
                // Switches page naming to the second rule only when at least two rules exist; with
                // one or none the current rule is kept.
                if (NamingRuleOptions.Count > 1)
                {
                    SelectedPageNamingRuleOption = NamingRuleOptions[1];
                }
                break;
        }

        // The preview text is computed, so it must be notified explicitly after the several option
        // changes above.
        OnPropertyChanged(nameof(ExportSummaryPreviewText));
    }

    [RelayCommand]
    public void BrowseExportFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = LocalizationService.Instance["ExportConfig.SelectExportFolderTitle"],
            Multiselect = false
        };

        // Starts the dialog at the effective export folder, creating it if needed. If creation or
        // the existence check throws, it falls back to the project storage path, and only when
        // that path exists.
        string currentPath = EffectiveExportDirectoryDisplayText;
        if (!string.IsNullOrWhiteSpace(currentPath))
        {
            try
            {
                if (!Directory.Exists(currentPath))
                {
                    Directory.CreateDirectory(currentPath);
                }
                dialog.InitialDirectory = currentPath;
            }
            catch
            {
                if (SelectedProject != null && !string.IsNullOrWhiteSpace(SelectedProject.StoragePath) && Directory.Exists(SelectedProject.StoragePath))
                {
                    dialog.InitialDirectory = SelectedProject.StoragePath;
                }
            }
        }
        else if (SelectedProject != null && !string.IsNullOrWhiteSpace(SelectedProject.StoragePath) && Directory.Exists(SelectedProject.StoragePath))
        {
            dialog.InitialDirectory = SelectedProject.StoragePath;
        }

        // A cancelled dialog or blank folder name leaves the custom directory unchanged.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            CustomExportDirectory = dialog.FolderName;
        }
    }

    [RelayCommand]
    public void ResetExportFolder()
    {
        // An empty string clears any custom folder chosen through BrowseExportFolder.
        CustomExportDirectory = string.Empty;
    }

    public void PrepareExport(List<Page> selectedPages, DocumentNode? currentDocumentNode = null, ExportScope? preferredScope = null)
    {
        // Null and deleted pages are dropped before the list is kept as the selected-pages
        // snapshot used by the SelectedPages scope.
        var resolvedSelected = (selectedPages ?? new List<Page>()).Where(p => p != null && !p.IsDeleted).ToList();
        _selectedPagesForExport = resolvedSelected;
        _exportDocumentNode = currentDocumentNode;

        SelectedPagesCount = resolvedSelected.Count;

        TotalPagesCount = Pages.Count(p => !p.IsDeleted);
        TotalDocumentsCount = Documents.Count(d => d.Pages.Any(p => !p.IsDeleted));

        if (currentDocumentNode != null)
        {
            int currentDocPagesCount = currentDocumentNode.Pages.Count(p => !p.IsDeleted);
            string currentDocLabel = string.IsNullOrWhiteSpace(currentDocumentNode.Document.Title) ? currentDocumentNode.Document.Code : currentDocumentNode.Document.Title;
            ExportDocumentDisplayText = $"{LocalizationService.Instance.GetString("ExportConfig.DocumentLabel")} {currentDocLabel} ({currentDocPagesCount} {LocalizationService.Instance.GetString("ExportConfig.PagesUnit")})";
        }
        else
        {
            ExportDocumentDisplayText = LocalizationService.Instance.GetString("ExportConfig.NoDocument");
        }

        OnPropertyChanged(nameof(CanExportOnlySelectedPages));
        OnPropertyChanged(nameof(CanExportCurrentDocument));
        OnPropertyChanged(nameof(ExportAllPagesDisplayText));
        OnPropertyChanged(nameof(ExportSelectedPagesDisplayText));
        OnPropertyChanged(nameof(DefaultExportDirectoryDisplayText));
        OnPropertyChanged(nameof(EffectiveExportDirectoryDisplayText));

        if (SelectedBatch != null)
        {
            // Splitting on invalid file-name characters and joining with underscores sanitises the
            // batch code, so "A/B" becomes "A_B".
            string safeBatchCode = string.Join("_", SelectedBatch.Code.Split(Path.GetInvalidFileNameChars()));
            // The UTC timestamp plus the first six hex characters of a new GUID makes repeated
            // exports within the same second get different default names.
            ExportMergedFileName = $"Export_{safeBatchCode}_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..6]}";
        }
        else
        {
            ExportMergedFileName = $"Export_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..6]}";
        }

        // Scope priority: an explicit preferred scope wins, then a non-empty selection, then a
        // given document node, and otherwise all pages.
        if (preferredScope.HasValue)
        {
            SelectedExportScope = preferredScope.Value;
        }
        else if (resolvedSelected.Count > 0)
        {
            SelectedExportScope = ExportScope.SelectedPages;
        }
        else if (currentDocumentNode != null)
        {
            SelectedExportScope = ExportScope.CurrentDocument;
        }
        else
        {
            SelectedExportScope = ExportScope.AllPages;
        }

        // Whenever merging is available, packaging is reset to PerDocument on every preparation,
        // discarding the previous choice.
        if (IsMergeOptionAvailable)
        {
            SelectedExportPackagingMode = ExportPackagingMode.PerDocument;
        }

        // Naming rules get defaults only when none is chosen yet, so a user's earlier choice
        // survives later preparations.
        if (SelectedPageNamingRuleOption == null)
        {
            SelectedPageNamingRuleOption = NamingRuleOptions.FirstOrDefault();
        }

        if (SelectedDocumentNamingRuleOption == null)
        {
            SelectedDocumentNamingRuleOption = DocumentNamingRuleOptions.FirstOrDefault();
        }

        OnPropertyChanged(nameof(CustomRangeMatchedText));
        OnPropertyChanged(nameof(ExportSummaryPreviewText));
    }

    /// <summary>
    /// Phân giải "1-3, 5, 9-11" thành danh sách Page thực tế theo thứ tự PageNumber.
    /// Cho phép số đơn và khoảng, dùng dấu phẩy hoặc dấu chấm-phẩy (hoặc khoảng trắng) làm phân cách.
    /// Bỏ qua phần không hợp lệ, không spam ngoại lệ phía người dùng.
    /// </summary>
    public static List<Page> ParseCustomPageRange(string rangeText, IReadOnlyList<Page> availablePages)
    {
        var result = new List<Page>();
        if (string.IsNullOrWhiteSpace(rangeText) || availablePages == null || availablePages.Count == 0)
        {
            return result;
        }

        var pagesList = availablePages
            .Where(p => p != null && !p.IsDeleted)
            .OrderBy(p => p.PageNumber)
            .ToList();
        if (pagesList.Count == 0) return result;

        var requestedNumbers = new HashSet<int>();
        // Spaces are separators too, so "1 - 3" splits into "1", "-" and "3" and is read as pages
        // 1 and 3, not as a range.
        var tokens = rangeText.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var tokenRaw in tokens)
        {
            var token = tokenRaw.Trim();
            if (string.IsNullOrEmpty(token)) continue;

            int dashIndex = token.IndexOf('-');
            // A dash counts as a range only when it is neither first nor last. "-3" falls through
            // to single parsing and is rejected as below 1, and "3-" fails to parse. In "1-2-3"
            // the right part "2-3" fails to parse, so the token is ignored.
            if (dashIndex > 0 && dashIndex < token.Length - 1)
            {
                var left = token.Substring(0, dashIndex).Trim();
                var right = token.Substring(dashIndex + 1).Trim();
                if (int.TryParse(left, out int start) && int.TryParse(right, out int end))
                {
                    // Reversed ranges are swapped, so "5-2" means pages 2 to 5.
                    if (start > end)
                    {
                        (start, end) = (end, start);
                    }

                    // Ranges are clamped to 1..10000, so "0-3" yields 1 to 3 and very large bounds
                    // cannot make the loop run without limit.
                    start = Math.Max(1, start);
                    end = Math.Min(10000, end);
                    for (int n = start; n <= end; n++)
                    {
                        requestedNumbers.Add(n);
                    }
                }
            }
            else if (int.TryParse(token, out int single) && single >= 1)
            {
                requestedNumbers.Add(single);
            }
        }

        // Input made up only of invalid tokens yields an empty list.
        if (requestedNumbers.Count == 0) return result;

        // Because pagesList is already sorted, the result follows PageNumber order whatever order
        // the text used: "3-1, 2" gives pages 1, 2, 3. Pages sharing a number are all included,
        // and the Id set keeps any page from being added twice.
        var addedIds = new HashSet<Guid>();
        for (int i = 0; i < pagesList.Count; i++)
        {
            var page = pagesList[i];
            if (requestedNumbers.Contains(page.PageNumber))
            {
                if (addedIds.Add(page.Id))
                {
                    result.Add(page);
                }
            }
        }

        return result;
    }

    private List<Page> ResolveCustomRangePages()
    {
        var allPages = Pages.Where(p => !p.IsDeleted).Select(p => p.Page).ToList();
        return ParseCustomPageRange(ExportCustomPageRange, allPages);
    }

    public List<Page> ResolveTargetPagesForCurrentScope()
    {
        List<Page> result;
        switch (SelectedExportScope)
        {
            case ExportScope.SelectedPages:
                // Deleted pages are filtered again because pages can be deleted after
                // PrepareExport took its snapshot.
                result = _selectedPagesForExport.Where(p => p != null && !p.IsDeleted).ToList();
                break;
            case ExportScope.CurrentDocument:
                // With no stored document node, the CurrentDocument scope resolves to an empty
                // list.
                result = _exportDocumentNode?.Pages.Where(p => !p.IsDeleted).Select(p => p.Page).ToList() ?? new List<Page>();
                break;
            case ExportScope.CustomRange:
                result = ResolveCustomRangePages();
                break;
            case ExportScope.AllPages:
            default:
                result = Pages.Where(p => !p.IsDeleted).Select(p => p.Page).ToList();
                break;
        }
        // Every scope's result is returned sorted by PageNumber.
        return result.OrderBy(p => p.PageNumber).ToList();
    }

    private int CountDistinctDocumentsInCurrentScope()
    {
        var distinctDocIds = ResolveTargetPagesForCurrentScope().Select(p => p.DocumentId).Distinct().Count();
        // When the scope yields no pages but documents exist, it counts documents that still have
        // live pages, which can be zero. Otherwise the result is at least 1.
        if (distinctDocIds == 0 && Documents.Count > 0)
        {
            return Documents.Count(d => d.Pages.Any(p => !p.IsDeleted));
        }
        return Math.Max(1, distinctDocIds);
    }

    private string BuildExportSummaryPreviewText()
    {
        var loc = LocalizationService.Instance;
        var pages = ResolveTargetPagesForCurrentScope();

        if (pages.Count == 0)
        {
            return loc["ExportConfig.SummaryNoPages"];
        }

        int pageCount = pages.Count;
        // Counts distinct DocumentId values among the resolved pages, with a floor of 1.
        int docCount = Math.Max(1, pages.Select(p => p.DocumentId).Distinct().Count());

        string extension = ExportFileExtensionLabel;
        // The output count follows packaging. For 7 pages across 2 documents, merged gives 1 file,
        // PerDocument gives 2 and PerPage gives 7. Any other mode is shown as a single file.
        string outputFilesCountText = SelectedExportPackagingMode switch
        {
            ExportPackagingMode.MergedSingleFile => "1 tệp " + extension,
            ExportPackagingMode.PerDocument => $"{docCount} tệp {extension}",
            ExportPackagingMode.PerPage => $"{pageCount} tệp {extension}",
            _ => "1 tệp " + extension
        };

        var additionalArtifacts = new List<string>();
        // "None" marks that no metadata file is produced, so it is left out of the artifact list.
        if (!string.IsNullOrWhiteSpace(SelectedExportMetadataFormat) && SelectedExportMetadataFormat != "None")
        {
            additionalArtifacts.Add(SelectedExportMetadataFormat);
        }
        if (ExportOcrTextFiles)
        {
            additionalArtifacts.Add("TXT");
        }
        if (PublishToRepository)
        {
            additionalArtifacts.Add(loc["ExportConfig.PublishToRepository"]);
        }

        // Extra artifacts are appended after a bullet and joined with middle dots. With none, the
        // suffix is empty.
        string artifactsText = additionalArtifacts.Count > 0
            ? $" • {string.Join(" · ", additionalArtifacts)}"
            : string.Empty;

        return loc.Format("ExportConfig.SummaryFormat",
            pageCount,
            docCount,
            outputFilesCountText,
            SelectedExportDocumentFormat,
            artifactsText);
    }
}
