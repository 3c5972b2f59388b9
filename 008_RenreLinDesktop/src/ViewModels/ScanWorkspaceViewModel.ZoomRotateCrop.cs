/*
 * Partial view-model code for the scan workspace that exports page metadata to JSON, CSV or Excel,
 * and holds the commands behind zoom, rotation, crop, canvas expansion, erasing, ruler and margin
 * overlays, and page navigation. Image edits are built as named pipeline operations with a
 * parameter dictionary and handed to ApplyOperationOnScopeAsync. Pending tool state is kept in
 * shared properties such as ToolRotateAngle, ToolBrushSize and the Expand* margins until a command
 * applies it. StartCrop and StartErase each switch off the other mode, so only one of crop and
 * erase is active after either runs. Most commands report their outcome through StatusText using
 * localized strings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using RenreLin.Application.Services;
using Task = System.Threading.Tasks.Task;
using WpfApp = System.Windows.Application;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = System.Windows.MessageBoxResult;
using WpfButton = System.Windows.Controls.Button;

using RenreLin.Domain.Entities;

using RenreLin.Domain.Enums;

using RenreLin.Domain.Interfaces;


namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Builds one row per distinct document in the pages and a merged dictionary, then writes one
    /// file whose name ends in _metadata and whose type is chosen by format. With more than one
    /// document the rows are written as a table. With one document the merged dictionary is
    /// written, which holds only field labels plus TotalPages and PageNumbers, not DocumentCode or
    /// DocumentTitle. A format that matches none of the branches writes nothing.
    /// </summary>
    private async Task SaveMetadataAsync(List<Page> pages, string exportPath, string baseFileName, string format, System.Threading.CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var docIds = pages.Select(p => p.DocumentId).Distinct().ToList();
        var metadataDict = new Dictionary<string, string>();
        var perDocRows = new List<Dictionary<string, string>>();
        // The four fixed columns come first, then field labels in the order they are first seen,
        // each added once, so every table row shares the same column order.
        var allFieldLabels = new List<string> { "DocumentCode", "DocumentTitle", "TotalPages", "PageNumbers" };

        // The scope is disposed when the method ends, so both repositories resolved from it are
        // valid only inside this call.
        using var scope = _scopeFactory.CreateScope();
        var metadataValueRepository = scope.ServiceProvider.GetRequiredService<IDocumentMetadataValueRepository>();
        var fieldMapList = await scope.ServiceProvider.GetRequiredService<IMetadataFieldDefinitionRepository>().GetAllAsync();
        // ToDictionary throws if two field definitions share an Id.
        var fieldMap = fieldMapList.ToDictionary(f => f.Id);

        foreach (var docId in docIds)
        {
            // Uses the document already loaded in Documents before asking the repository; if
            // neither finds it, code and title become empty strings.
            var doc = Documents.FirstOrDefault(d => d.Document.Id == docId)?.Document ?? await _documentRepository.GetByIdAsync(docId, ct);
            // Pages are sorted per document, so input pages 3, 1, 2 give PageNumbers "1,2,3" in
            // this row.
            var docPages = pages.Where(p => p.DocumentId == docId).OrderBy(p => p.PageNumber).ToList();

            var rowDict = new Dictionary<string, string>
            {
                ["DocumentCode"] = doc?.Code ?? "",
                ["DocumentTitle"] = doc?.Title ?? "",
                ["TotalPages"] = docPages.Count.ToString(),
                ["PageNumbers"] = string.Join(",", docPages.Select(p => p.PageNumber))
            };

            var fieldValues = await metadataValueRepository.GetByDocumentIdAsync(docId);
            foreach (var val in fieldValues)
            {
                // Values whose field definition is not in the map are skipped.
                if (fieldMap.TryGetValue(val.FieldDefinitionId, out var f))
                {
                    // Two fields that resolve to the same label share one key, so the later value
                    // overwrites the earlier one in both dictionaries.
                    var label = f.Label ?? f.Name ?? "Field";
                    var value = val.Value ?? "";
                    metadataDict[label] = value;
                    rowDict[label] = value;
                    if (!allFieldLabels.Contains(label)) allFieldLabels.Add(label);
                }
            }
            perDocRows.Add(rowDict);
        }

        // The merged totals span all given pages in their input order, unsorted, unlike the
        // per-document rows.
        metadataDict["TotalPages"] = pages.Count.ToString();
        metadataDict["PageNumbers"] = string.Join(",", pages.Select(p => p.PageNumber));

        if (format.Equals("JSON", StringComparison.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            var jsonPath = Path.Combine(exportPath, $"{baseFileName}_metadata.json");
            // Several documents serialize as a JSON array of row objects; one document serializes
            // as a single flat object.
            var jsonObj = perDocRows.Count > 1 ? (object)perDocRows : metadataDict;
            var json = System.Text.Json.JsonSerializer.Serialize(jsonObj, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(jsonPath, json, ct);
        }
        else if (format.Equals("CSV", StringComparison.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            var csvPath = Path.Combine(exportPath, $"{baseFileName}_metadata.csv");
            if (perDocRows.Count > 1)
            {
                var sb = new StringBuilder();
                sb.AppendLine(string.Join(",", allFieldLabels.Select(EscapeCsvCell)));
                foreach (var row in perDocRows)
                {
                    // A label that this document does not have becomes an empty quoted cell.
                    var vals = allFieldLabels.Select(h => EscapeCsvCell(row.TryGetValue(h, out var v) ? v : ""));
                    sb.AppendLine(string.Join(",", vals));
                }
                await File.WriteAllTextAsync(csvPath, sb.ToString(), Encoding.UTF8, ct);
            }
            else
            {
                // Single-document CSV is one header line and one value line joined by "\n", with
                // columns in the merged dictionary's key order.
                var headers = string.Join(",", metadataDict.Keys.Select(EscapeCsvCell));
                var values = string.Join(",", metadataDict.Values.Select(EscapeCsvCell));
                await File.WriteAllTextAsync(csvPath, $"{headers}\n{values}", Encoding.UTF8, ct);
            }
        }
        else if (format.Contains("Excel", StringComparison.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            var xlsxPath = Path.Combine(exportPath, $"{baseFileName}_metadata.xlsx");
            var rows = perDocRows.Select(row =>
                (IReadOnlyList<string>)allFieldLabels.Select(h => row.TryGetValue(h, out var v) ? v : "").ToList()
            ).ToList();

            // The token only stops the work from starting; once CreateXlsx is running it is not
            // interrupted by cancellation.
            await Task.Run(() => ExcelExportHelper.CreateXlsx(xlsxPath, allFieldLabels, rows, "Metadata"), ct);
        }
    }

    private static string EscapeCsvCell(string value)
    {
        // Every cell is wrapped in quotes and inner quotes are doubled, so a"b becomes "a""b" and
        // null becomes "".
        return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }

    #region ZOOM; ROTATE COMMANDS

    [RelayCommand]
    private void OpenExportFolder()
    {
        // Does nothing when no export has set the path or the folder no longer exists.
        if (!string.IsNullOrEmpty(LastExportPath) && Directory.Exists(LastExportPath))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = LastExportPath,
                UseShellExecute = true
            });
    }

    [RelayCommand]
    private void ZoomIn()
    {
        // Manual zoom turns fit-to-view off so the explicit level is used; each step adds 0.1,
        // capped at 5.0.
        IsFitToView = false;
        ZoomLevel = Math.Min(ZoomLevel + 0.1, 5.0);
    }

    [RelayCommand]
    private void ZoomOut()
    {
        IsFitToView = false;
        // The floor of 0.1 keeps the zoom level positive.
        ZoomLevel = Math.Max(ZoomLevel - 0.1, 0.1);
    }

    [RelayCommand]
    private void ZoomFit()
    {
        // Fit mode resets the stored zoom to 1.0, so the next ZoomIn starts from 1.1.
        IsFitToView = true;
        ZoomLevel = 1.0;
    }

    /// <summary>
    /// The command stays executable while an earlier rotation is still awaiting, so repeated clicks
    /// each send an operation. Left rotation sends 270 degrees with Expand false.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task RotateLeftAsync()
    {
        await ApplyOperationOnScopeAsync(new RenreLin.Imaging.PipelineOperation
        {
            Type = "Rotate",
            Parameters = new Dictionary<string, object> { { "Angle", 270.0 }, { "Expand", false } }
        });
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task RotateRightAsync()
    {
        // Right rotation sends 90 degrees with Expand false.
        await ApplyOperationOnScopeAsync(new RenreLin.Imaging.PipelineOperation
        {
            Type = "Rotate",
            Parameters = new Dictionary<string, object> { { "Angle", 90.0 }, { "Expand", false } }
        });
    }

    /// <summary>
    /// Steps the pending free rotation angle by the given increment.
    /// </summary>
    [RelayCommand]
    private void StepRotateAngle(object parameter)
    {
        // Defaults to a 1 degree step when the parameter is neither a parsable string nor a
        // double; strings parse with the invariant culture, so "-0.5" works regardless of system
        // locale.
        double step = 1.0;
        if (parameter is string s && double.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out double parsed))
            step = parsed;
        else if (parameter is double d)
            step = d;

        // Rounded to one decimal, then wrapped once: 179.5 plus 1 gives 180.5, which becomes
        // -179.5.
        double newAngle = Math.Round(ToolRotateAngle + step, 1);

        // Keep within standard bounding range -180 to +180 for ease of user understanding
        if (newAngle > 180.0) newAngle -= 360.0;
        if (newAngle < -180.0) newAngle += 360.0;

        ToolRotateAngle = newAngle;
    }

    /// <summary>
    /// Directly sets the pending free rotation angle to a specific value (e.g. 90, -90, 180).
    /// </summary>
    [RelayCommand]
    private void SetRotateAngle(object parameter)
    {
        // Unlike StepRotateAngle this applies no wrapping, and an unparsable parameter leaves the
        // angle unchanged.
        if (parameter is string s && double.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out double parsed))
        {
            ToolRotateAngle = parsed;
        }
        else if (parameter is double d)
        {
            ToolRotateAngle = d;
        }
    }

    /// <summary>
    /// Resets the pending free rotation angle back to zero.
    /// </summary>
    [RelayCommand]
    private void ResetRotateAngle()
    {
        ToolRotateAngle = 0.0;
    }

    #endregion

    #region VISUAL TOOLS (RULER, GRID, MARGIN GUIDES)

    [RelayCommand]
    private void ToggleAlignmentGrid()
    {
        IsAlignmentGridVisible = !IsAlignmentGridVisible;
        // The status message follows the new visibility state.
        StatusText = IsAlignmentGridVisible ? LocalizationService.Instance["imagetools.S014"] : LocalizationService.Instance["imagetools.S018"];
    }

    [RelayCommand]
    private void ToggleRuler()
    {
        IsRulerVisible = !IsRulerVisible;
        StatusText = IsRulerVisible ? LocalizationService.Instance["imagetools.S011"] : LocalizationService.Instance["imagetools.S026"];
    }

    [RelayCommand]
    private void ToggleMarginGuides()
    {
        IsMarginGuidesVisible = !IsMarginGuidesVisible;
        StatusText = IsMarginGuidesVisible ? LocalizationService.Instance["imagetools.S012"] : LocalizationService.Instance["imagetools.S027"];
    }

    [RelayCommand]
    private void ToggleMarginSafeShading()
    {
        IsMarginSafeShadingVisible = !IsMarginSafeShadingVisible;
        StatusText = IsMarginSafeShadingVisible ? LocalizationService.Instance["imagetools.S013"] : LocalizationService.Instance["imagetools.S017"];
    }

    [RelayCommand]
    private void ToggleMarginFlyout()
    {
        IsMarginFlyoutOpen = !IsMarginFlyoutOpen;
    }

    [RelayCommand]
    private void CycleRulerUnit()
    {
        // Cycles cm, mm, inch, px and back to cm; any other current value restarts at cm.
        RulerUnit = RulerUnit switch
        {
            "cm" => "mm",
            "mm" => "inch",
            "inch" => "px",
            _ => "cm"
        };
        StatusText = LocalizationService.Instance.Format("It2I.T001", RulerUnit.ToUpperInvariant());
    }

    [RelayCommand]
    private void SetRulerUnit(string unit)
    {
        // Any non-empty string is accepted; a value outside the cycle makes the next
        // CycleRulerUnit go to cm.
        if (!string.IsNullOrEmpty(unit))
        {
            RulerUnit = unit;
            StatusText = LocalizationService.Instance.Format("It2I.T002", RulerUnit.ToUpperInvariant());
        }
    }

    /// <summary>
    /// Applies a named margin preset to the margin guide values.
    /// </summary>
    [RelayCommand]
    private void ApplyMarginPreset(string presetKey)
    {
        // The key is stored even when it matches no case, and then margins and status stay as they
        // were.
        SelectedMarginPreset = presetKey;
        switch (presetKey)
        {
            case "ND30_Standard":
                MarginLeftCm = 3.0;
                MarginRightCm = 1.5;
                MarginTopCm = 2.0;
                MarginBottomCm = 2.0;
                StatusText = LocalizationService.Instance["imagetools.S023"];
                break;
            case "ND30_Wide":
                MarginLeftCm = 3.5;
                MarginRightCm = 2.0;
                MarginTopCm = 2.5;
                MarginBottomCm = 2.5;
                StatusText = LocalizationService.Instance["imagetools.S021"];
                break;
            case "Word_Normal":
                // 2.54 cm is one inch, so Word_Normal is one inch on each side, Word_Narrow half
                // an inch and Word_Wide two inches left and right.
                MarginLeftCm = 2.54; MarginRightCm = 2.54; MarginTopCm = 2.54; MarginBottomCm = 2.54;
                StatusText = LocalizationService.Instance["imagetools.S020"];
                break;
            case "Word_Narrow":
                MarginLeftCm = 1.27; MarginRightCm = 1.27; MarginTopCm = 1.27; MarginBottomCm = 1.27;
                StatusText = LocalizationService.Instance["imagetools.S019"];
                break;
            case "Word_Wide":
                MarginLeftCm = 5.08; MarginRightCm = 5.08; MarginTopCm = 2.54; MarginBottomCm = 2.54;
                StatusText = LocalizationService.Instance["imagetools.S022"];
                break;
            case "Booklet":
                MarginLeftCm = 3.5; MarginRightCm = 1.5; MarginTopCm = 2.0; MarginBottomCm = 2.0;
                StatusText = LocalizationService.Instance["imagetools.S025"];
                break;
            case "Equal20":
                MarginLeftCm = 2.0; MarginRightCm = 2.0; MarginTopCm = 2.0; MarginBottomCm = 2.0;
                StatusText = LocalizationService.Instance["imagetools.S024"];
                break;
        }
    }

    #endregion

    #region IMAGE TRANSFORMATIONS (LIVE PREVIEW)

    [RelayCommand]
    private async Task ApplyFreeRotateAsync()
    {
        // Angles within 0.01 degrees of zero count as no rotation and only set a status message.
        if (Math.Abs(ToolRotateAngle) < 0.01)
        {
            StatusText = LocalizationService.Instance["imagetools.S004"];
            return;
        }

        // The angle and expand flag are captured before the pending angle is reset, so the
        // operation uses the user's values while the UI already shows zero.
        double angle = ToolRotateAngle;
        bool expand = ToolRotateExpand;

        ToolRotateAngle = 0.0;
        IsFreeRotateFlyoutOpen = false;

        await ApplyOperationOnScopeAsync(new RenreLin.Imaging.PipelineOperation
        {
            Type = "Rotate",
            Parameters = new Dictionary<string, object> { { "Angle", angle }, { "Expand", expand } }
        });
        // Asks WPF to re-evaluate CanExecute for commands whose state depends on the angle or the
        // finished operation.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    [RelayCommand]
    private void StartCrop()
    {
        if (SelectedPage == null)
        {
            StatusText = LocalizationService.Instance["imagetools.S005"];
            return;
        }

        // Entering crop mode drops any pending free-rotation angle and leaves erase mode.
        if (Math.Abs(ToolRotateAngle) > 0.01)
        {
            ToolRotateAngle = 0.0;
        }

        if (IsEraseModeActive)
        {
            IsEraseModeActive = false;
        }

        IsCropModeActive = true;
        StatusText = LocalizationService.Instance["imagetools.S003"];
    }

    [RelayCommand]
    private void CancelCrop()
    {
        IsCropModeActive = false;
        StatusText = LocalizationService.Instance["imagetools.S015"];
    }

    /// <summary>
    /// Crops the selected page to the given rectangle in image pixels.
    /// </summary>
    public async Task ApplyCropRectAsync(int x, int y, int width, int height)
    {
        // Crop mode ends even when the rectangle is rejected; a width or height of 5 or less is
        // rejected, so 6 by 6 is the smallest crop sent.
        IsCropModeActive = false;
        if (SelectedPage == null || width <= 5 || height <= 5)
        {
            StatusText = LocalizationService.Instance["imagetools.S010"];
            return;
        }

        await ApplyOperationOnScopeAsync(new RenreLin.Imaging.PipelineOperation
        {
            Type = "Crop",
            Parameters = new Dictionary<string, object>
            {
                { "X", x },
                { "Y", y },
                { "Width", width },
                { "Height", height },
                { "FillColor", ToolCropFillColor }
            }
        });

        // Reports the requested width and height, not a size read back from the image.
        StatusText = LocalizationService.Instance.Format("It2I.T003", width, height);
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Calculates margins and expands/centers document to match standard target paper dimensions.
    /// </summary>
    [RelayCommand]
    public async Task ApplyAutoExpandToPaperSizeAsync(string paperSize = null)
    {
        // An explicit paper size argument wins over the ExpandTargetPaperSize property.
        string targetPaper = !string.IsNullOrWhiteSpace(paperSize) ? paperSize : ExpandTargetPaperSize;
        if (SelectedPage == null)
        {
            StatusText = LocalizationService.Instance["imagetools.S006"];
            return;
        }

        // A DPI under 50 falls back to 300, and a non-positive width or height falls back to 2000
        // by 3000.
        int dpi = SelectedPage.Dpi >= 50 ? SelectedPage.Dpi : 300;
        int curW = SelectedPage.Width > 0 ? SelectedPage.Width : 2000;
        int curH = SelectedPage.Height > 0 ? SelectedPage.Height : 3000;

        // Square pages count as portrait.
        bool isLandscape = curW > curH;
        var (targetW, targetH) = RenreLin.Domain.Enums.PaperDimensions.GetSizePx(targetPaper, dpi, isLandscape);

        // The canvas only grows: a dimension already at or above the target gets zero padding, and
        // if both do the method reports the sizes and stops.
        int missingW = Math.Max(0, targetW - curW);
        int missingH = Math.Max(0, targetH - curH);

        if (missingW == 0 && missingH == 0)
        {
            StatusText = LocalizationService.Instance.Format("It2I.T004", curW, curH, targetPaper, targetW, targetH);
            return;
        }

        // TopLeft puts all padding on the right and bottom; GutterLeft gives 65 percent of the
        // width to the left, so 100 missing pixels become 65 left and 35 right; Center and any
        // unknown value split evenly with the odd pixel going right or down, so 101 becomes 50 and
        // 51.
        int left, right, top, bottom;
        switch (ExpandAlignment)
        {
            case "TopLeft":
                left = 0; right = missingW; top = 0; bottom = missingH;
                break;
            case "GutterLeft":
                left = (int)Math.Round(missingW * 0.65);
                right = missingW - left;
                top = missingH / 2;
                bottom = missingH - top;
                break;
            case "Center":
            default:
                left = missingW / 2;
                right = missingW - left;
                top = missingH / 2;
                bottom = missingH - top;
                break;
        }

        IsExpandFlyoutOpen = false;
        await ApplyOperationOnScopeAsync(new RenreLin.Imaging.PipelineOperation
        {
            Type = "ExpandCanvas",
            Parameters = new Dictionary<string, object>
            {
                { "Left", left },
                { "Top", top },
                { "Right", right },
                { "Bottom", bottom },
                { "FillColor", ExpandFillColor }
            }
        });

        // The reported size adds the padding to the dimensions used above, including the fallback
        // values when the page had none.
        StatusText = LocalizationService.Instance.Format("It2I.T005", targetPaper, curW + left + right, curH + top + bottom);
    }

    /// <summary>
    /// Applies custom physical margins (cm, mm, or px) explicitly, expanding document bounds.
    /// </summary>
    [RelayCommand]
    public async Task ApplyManualMarginExpandAsync()
    {
        if (SelectedPage == null)
        {
            StatusText = LocalizationService.Instance["imagetools.S007"];
            return;
        }

        // Same DPI fallback as the paper-size expansion: below 50 uses 300.
        int dpi = SelectedPage.Dpi >= 50 ? SelectedPage.Dpi : 300;

        int leftPx, topPx, rightPx, bottomPx;
        // cm divides by 2.54, px is used as is, and every other unit, including mm, divides by
        // 25.4. At 300 DPI, 1 cm gives round(118.11) = 118 px, the same as 10 mm.
        switch (ExpandUnit)
        {
            case "cm":
                leftPx = (int)Math.Round((ExpandMarginLeft / 2.54) * dpi);
                topPx = (int)Math.Round((ExpandMarginTop / 2.54) * dpi);
                rightPx = (int)Math.Round((ExpandMarginRight / 2.54) * dpi);
                bottomPx = (int)Math.Round((ExpandMarginBottom / 2.54) * dpi);
                break;
            case "px":
                leftPx = (int)Math.Round(ExpandMarginLeft);
                topPx = (int)Math.Round(ExpandMarginTop);
                rightPx = (int)Math.Round(ExpandMarginRight);
                bottomPx = (int)Math.Round(ExpandMarginBottom);
                break;
            default:
                leftPx = (int)Math.Round((ExpandMarginLeft / 25.4) * dpi);
                topPx = (int)Math.Round((ExpandMarginTop / 25.4) * dpi);
                rightPx = (int)Math.Round((ExpandMarginRight / 25.4) * dpi);
                bottomPx = (int)Math.Round((ExpandMarginBottom / 25.4) * dpi);
                break;
        }

        // Stops only when no side is positive.
        if (leftPx <= 0 && topPx <= 0 && rightPx <= 0 && bottomPx <= 0)
        {
            StatusText = LocalizationService.Instance["imagetools.S009"];
            return;
        }

        IsExpandFlyoutOpen = false;
        await ApplyOperationOnScopeAsync(new RenreLin.Imaging.PipelineOperation
        {
            Type = "ExpandCanvas",
            Parameters = new Dictionary<string, object>
            {
                { "Left", leftPx },
                { "Top", topPx },
                { "Right", rightPx },
                { "Bottom", bottomPx },
                { "FillColor", ExpandFillColor }
            }
        });

        StatusText = LocalizationService.Instance.Format("It2I.T006", leftPx, topPx, rightPx, bottomPx);
    }

    /// <summary>
    /// Sets all four expand margins to the same value (default 10).
    /// </summary>
    [RelayCommand]
    private void QuickSetExpandMargins(object param)
    {
        // Defaults to 10 when the parameter is neither a double nor a string parsable with
        // NumberStyles.Any and the invariant culture.
        double val = 10.0;
        if (param is double d) val = d;
        else if (param is string s && double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double dParsed)) val = dParsed;

        ExpandMarginLeft = val;
        ExpandMarginTop = val;
        ExpandMarginRight = val;
        ExpandMarginBottom = val;
    }

    [RelayCommand]
    private void ToggleExpandFlyout()
    {
        // The dimension text is refreshed only when the flyout opens with a page selected. It uses
        // the raw page width and height with the DPI fallback, so 2480 px at 300 DPI shows 21.0
        // cm.
        IsExpandFlyoutOpen = !IsExpandFlyoutOpen;
        if (IsExpandFlyoutOpen && SelectedPage != null)
        {
            int dpi = SelectedPage.Dpi >= 50 ? SelectedPage.Dpi : 300;
            int curW = SelectedPage.Width;
            int curH = SelectedPage.Height;
            double cmW = Math.Round((curW / (double)dpi) * 2.54, 1);
            double cmH = Math.Round((curH / (double)dpi) * 2.54, 1);
            ExpandCurrentDimensionsInfo = $"{curW} × {curH} px ({cmW} × {cmH} cm @ {dpi} DPI)";
        }
    }

    #endregion

    #region ERASE COMMANDS

    [RelayCommand]
    private void StartErase()
    {
        if (SelectedPage == null)
        {
            StatusText = LocalizationService.Instance["imagetools.S008"];
            return;
        }

        if (IsCropModeActive)
        {
            IsCropModeActive = false;
        }

        IsEraseModeActive = true;
        StatusText = LocalizationService.Instance["imagetools.S002"];
    }

    [RelayCommand]
    private void CancelErase()
    {
        IsEraseModeActive = false;
        // Cancelling also resets the stroke counter.
        EraseStrokesCount = 0;
        StatusText = LocalizationService.Instance["imagetools.S016"];
    }

    [RelayCommand]
    private void StepBrushSize(object parameter)
    {
        // Parsing through ToString accepts both boxed ints and strings; the result is clamped to
        // 2..250, so 248 plus 5 gives 250.
        if (parameter != null && int.TryParse(parameter.ToString(), out var delta))
        {
            ToolBrushSize = Math.Clamp(ToolBrushSize + delta, 2, 250);
        }
    }

    [RelayCommand]
    private void SetBrushSizePreset(object parameter)
    {
        if (parameter != null && int.TryParse(parameter.ToString(), out var val))
        {
            ToolBrushSize = Math.Clamp(val, 2, 250);
        }
    }

    /// <summary>
    /// Pages marked deleted are skipped, and a null page collection gives an empty list.
    /// </summary>
    private List<PageViewModel> GetNavigablePages()
    {
        return SelectedDocumentPages?.Where(p => !p.IsDeleted).ToList() ?? new List<PageViewModel>();
    }

    [RelayCommand]
    private void NavigateNextPage()
    {
        var pages = GetNavigablePages();
        // If the selected page is not in the navigable list, the index is -1 and the selection
        // does not move.
        int currentIndex = SelectedPage == null ? -1 : pages.FindIndex(p => p.Id == SelectedPage.Id);
        if (currentIndex >= 0 && currentIndex + 1 < pages.Count)
        {
            SelectedPage = pages[currentIndex + 1];
        }
    }

    [RelayCommand]
    private void NavigatePreviousPage()
    {
        var pages = GetNavigablePages();
        int currentIndex = SelectedPage == null ? -1 : pages.FindIndex(p => p.Id == SelectedPage.Id);
        // Already on the first page or not found gives no move.
        if (currentIndex > 0)
        {
            SelectedPage = pages[currentIndex - 1];
        }
    }

    [RelayCommand]
    private void NavigateFirstPage()
    {
        var pages = GetNavigablePages();
        if (pages.Count > 0)
        {
            SelectedPage = pages[0];
        }
    }

    [RelayCommand]
    private void NavigateLastPage()
    {
        var pages = GetNavigablePages();
        if (pages.Count > 0)
        {
            // Index from end: the last navigable page.
            SelectedPage = pages[^1];
        }
    }

    [RelayCommand]
    private void DecreaseBrushSize()
    {
        // The boxed int -5 goes through StepBrushSize's ToString parsing and clamping.
        StepBrushSize(-5);
    }

    [RelayCommand]
    private void IncreaseBrushSize()
    {
        StepBrushSize(5);
    }

    [RelayCommand]
    private void CycleEraseMode()
    {
        // Cycles White, Inpaint, AutoBackground, Black; an unknown current mode gives index -1,
        // and (-1 + 1 + 4) % 4 = 0 restarts at White.
        var modes = new[] { "White", "Inpaint", "AutoBackground", "Black" };
        int currentIndex = Array.IndexOf(modes, ToolEraseMode);
        ToolEraseMode = modes[(currentIndex + 1 + modes.Length) % modes.Length];
    }

    [RelayCommand]
    private void TogglePageInfo()
    {
        IsPageInfoVisible = !IsPageInfoVisible;
    }

    /// <summary>
    /// Raised by the toggle commands below; when no handler is attached the commands do nothing.
    /// </summary>
    public event EventHandler RequestToggleDocumentTreePanel;
    public event EventHandler RequestToggleThumbnailStrip;

    [RelayCommand]
    private void ToggleDocumentTreePanel()
    {
        RequestToggleDocumentTreePanel?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ToggleThumbnailStrip()
    {
        RequestToggleThumbnailStrip?.Invoke(this, EventArgs.Empty);
    }

    #endregion
}
