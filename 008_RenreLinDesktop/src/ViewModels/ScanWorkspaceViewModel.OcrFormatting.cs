/*
 * Rebuilds the formatted OCR view from the last OCR result and text, laid out by the current page
 * size and margins in centimetres. A failed build is only logged to debug output, leaving the
 * previous document and dirty flag unchanged.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Services;
using Wpf.Ui.Controls;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Matches a whole title such as "Document 12" or "Tài liệu 3", capturing the number.
    /// </summary>
    private static readonly Regex StaleDefaultDocumentTitleRegex = new(
        @"^(?:Tài liệu|Document)\s+(\d+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private void RebuildOcrFormattedDocument()
    {
        try
        {
            var options = OcrPageLayoutOptions.FromCentimeters(
                PhysicalPageWidthCm, PhysicalPageHeightCm,
                MarginLeftCm, MarginTopCm, MarginRightCm, MarginBottomCm);

            OcrFormattedDocument = OcrFlowDocumentBuilder.Build(_lastOcrResult, OcrResultText, options);
            // Reached only after a successful build, so a failure keeps the dirty flag set.
            _ocrFormattedDocumentDirty = false;
        }
        catch (Exception ex)
        {
            // Don't break the OCR drawer if formatting fails
            System.Diagnostics.Debug.WriteLine($"RebuildOcrFormattedDocument failed: {ex.Message}");
        }
    }
}
