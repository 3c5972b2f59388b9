/*
 * Code-behind for a drawer that shows OCR output. The plain text sits in a TextBox and the
 * formatted version in a FlowDocumentScrollViewer, while the ScanWorkspaceViewModel taken from
 * DataContext holds the shared state. The formatted document is fitted to the viewer width on
 * load, on width changes and whenever a new document is assigned. Buttons copy plain or rich text,
 * clear results, jump to low-confidence words and close the drawer. Text selections are forwarded
 * to the view model so they can be highlighted on the image.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using RenreLin.ViewModels;
using RenreLin.Application.Services;

namespace RenreLin.Views.Controls;

/// <summary>
/// OCR結果ドロワー
/// </summary>
public partial class OcrDataDrawerControl : UserControl
{
    public OcrDataDrawerControl()
    {
        InitializeComponent();

        // Watches the viewer's Document property, so a document assigned after load is fitted
        // right away instead of waiting for a resize.
        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(FlowDocumentScrollViewer.DocumentProperty, typeof(FlowDocumentScrollViewer))?
            .AddValueChanged(FormattedDocumentViewer, (_, _) => FitFormattedDocumentToViewer());
    }

    private void FormattedDocumentViewer_Loaded(object sender, RoutedEventArgs e)
    {
        FitFormattedDocumentToViewer();
    }

    private void FormattedDocumentViewer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A height-only resize does not change the available line width, so it does not trigger a
        // re-fit.
        if (e.WidthChanged)
        {
            FitFormattedDocumentToViewer();
        }
    }

    private void FitFormattedDocumentToViewer()
    {
        // Skips fitting when there is no document or the viewer is 160 px wide or less, such as
        // before layout when ActualWidth is 0.
        if (FormattedDocumentViewer?.Document is null || FormattedDocumentViewer.ActualWidth <= 160)
        {
            return;
        }

        // Leaves a 28 px margin with a 220 px floor: a 400 px viewer gives 372, and a 200 px
        // viewer gives 220.
        var availableWidth = Math.Max(220, FormattedDocumentViewer.ActualWidth - 28);
        Services.OcrFlowDocumentBuilder.AdaptToViewportWidth(FormattedDocumentViewer.Document, availableWidth);
    }

    private void CopyOcrText_Click(object sender, RoutedEventArgs e)
    {
        // If clipboard access fails, the exception is swallowed and the status text stays
        // unchanged.
        try
        {
            if (!string.IsNullOrEmpty(OcrResultTextBox.Text))
            {
                Clipboard.SetText(OcrResultTextBox.Text);
                if (DataContext is ScanWorkspaceViewModel vm)
                {
                    vm.StatusText = LocalizationService.Instance["oddcs.S001"]; // OCR結果をクリップボードにコピー
                }
            }
        }
        catch (System.Exception)
        {
            // クリップボードアクセスエラーを無視
        }
    }

    private void ClearOcrText_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ScanWorkspaceViewModel vm)
        {
            // Clears the text, the review word list and the low-confidence count together, so they
            // stay consistent.
            vm.OcrResultText = string.Empty;
            vm.OcrReviewWords.Clear();
            vm.OcrLowConfidenceWordCount = 0;
            vm.StatusText = LocalizationService.Instance["oddcs.S002"]; // OCR結果をクリア
        }
    }

    private void LowConfidenceWord_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not Services.OcrReviewWord word)
        {
            return;
        }

        // Tries the suggested text first and falls back to the raw OCR text. searchText keeps
        // whichever was found, so the selection length matches it.
        var searchText = word.SuggestedText ?? word.Text;
        var index = FindOccurrence(OcrResultTextBox.Text, searchText, word.Occurrence);
        if (index < 0)
        {
            searchText = word.Text;
            index = FindOccurrence(OcrResultTextBox.Text, searchText, word.Occurrence);
        }

        if (index < 0)
        {
            return;
        }

        OcrResultTextBox.Focus();
        OcrResultTextBox.Select(index, searchText.Length);
        // Scrolls to the line holding the start of the match, and clamps a negative line index to
        // 0.
        var line = OcrResultTextBox.GetLineIndexFromCharacterIndex(index);
        OcrResultTextBox.ScrollToLine(Math.Max(0, line));
    }

    /// <summary>
    /// Finds the 1-based occurrence, preferring whole-word matches. For "cat concat cat" with "cat"
    /// and occurrence 2, the whole-word pass returns 11, while a plain substring pass would return
    /// 7. Returns -1 for empty input, an occurrence of 0 or less, or too few matches.
    /// </summary>
    private static int FindOccurrence(string source, string value, int occurrence)
    {
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(value) || occurrence <= 0)
        {
            return -1;
        }

        var wordStart = FindWholeWordOccurrence(source, value, occurrence);
        if (wordStart >= 0)
        {
            return wordStart;
        }

        var found = -1;
        var fromIndex = 0;
        for (var count = 0; count < occurrence; count++)
        {
            found = source.IndexOf(value, fromIndex, StringComparison.CurrentCultureIgnoreCase);
            if (found < 0)
            {
                return -1;
            }

            // Resumes after the whole match, so overlaps are not counted: "aa" occurs once in
            // "aaa".
            fromIndex = found + value.Length;
        }

        return found;
    }

    /// <summary>
    /// Counts only matches with no letter or digit directly before or after them, compared
    /// case-insensitively in the current culture.
    /// </summary>
    private static int FindWholeWordOccurrence(string source, string value, int occurrence)
    {
        var fromIndex = 0;
        var matchCount = 0;

        while (fromIndex <= source.Length - value.Length)
        {
            var found = source.IndexOf(value, fromIndex, StringComparison.CurrentCultureIgnoreCase);
            if (found < 0)
            {
                return -1;
            }

            var beforeOk = found == 0 || !char.IsLetterOrDigit(source[found - 1]);
            var afterIndex = found + value.Length;
            var afterOk = afterIndex >= source.Length || !char.IsLetterOrDigit(source[afterIndex]);
            if (beforeOk && afterOk)
            {
                matchCount++;
                if (matchCount == occurrence)
                {
                    return found;
                }
            }

            // Also advances past matches rejected for their boundaries, so the loop always moves
            // forward.
            fromIndex = found + value.Length;
        }

        return -1;
    }

    private void CopyFormattedOcr_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (DataContext is not ScanWorkspaceViewModel vm || vm.OcrFormattedDocument is null)
            {
                return;
            }

            var textRange = new TextRange(vm.OcrFormattedDocument.ContentStart, vm.OcrFormattedDocument.ContentEnd);
            var dataObject = new DataObject();
            // The plain text has trailing line breaks trimmed, and RTF from the same document is
            // added for paste targets that accept rich text.
            dataObject.SetData(DataFormats.UnicodeText, textRange.Text.TrimEnd('\r', '\n'));
            dataObject.SetData(DataFormats.Rtf, Services.OcrRichClipboardFormatter.CreateRtf(vm.OcrFormattedDocument));
            Clipboard.SetDataObject(dataObject, true);
            vm.StatusText = LocalizationService.Instance["oddcs.S001"];
        }
        catch (System.Exception)
        {
            // clipboard access errors are ignored
        }
    }

    private void CloseDrawer_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ScanWorkspaceViewModel vm)
        {
            vm.CloseOcrDrawer();
        }
    }

    private void OcrDataDrawer_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is marked handled only when the view model is present; otherwise the key keeps
        // routing.
        if (e.Key == Key.Escape)
        {
            if (DataContext is ScanWorkspaceViewModel vm)
            {
                vm.CloseOcrDrawer();
                e.Handled = true;
            }
        }
    }

    private void OcrResultTextBox_SelectionChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ScanWorkspaceViewModel vm)
        {
            if (sender is TextBox textBox)
            {
                // Every selection change, including an empty one, passes the selected text to the
                // view model.
                vm.HighlightSelectedOcrTextOnImage(textBox.SelectedText);
            }
        }
    }
}
