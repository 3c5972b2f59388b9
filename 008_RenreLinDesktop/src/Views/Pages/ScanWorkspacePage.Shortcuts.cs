/*
 * Routes page-level key presses to the workspace view model and manages two collapsible side
 * panels. HandleWorkspacePreviewKeyDown first handles the shortcut overlay. It then steps aside
 * for dialogs, text editors and flow-document viewers. Next, the active editing mode (crop, erase,
 * split or selector tool) gets first claim on Enter, Escape and its own keys. Remaining keys go to
 * single-key, Shift, Ctrl and Ctrl+Shift shortcut tables. The tree-walk helpers climb from the
 * event's original source, the keyboard focus or the page's logical focus through content, visual
 * and logical parents. The panel methods share saved width fields, so a restore reuses the limits
 * and width captured at collapse.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using RenreLin.ViewModels;
using RenreLin.Views.Controls;
using RenreLin.Worker;
using Wpf.Ui.Controls;

namespace RenreLin.Views.Pages;

public partial class ScanWorkspacePage : Page
{
    // ── Page-level keyboard shortcuts ─────────────────────────────────

    private void HandleWorkspacePreviewKeyDown(KeyEventArgs e)
    {
        // Returns when another handler already marked the event handled or the DataContext is not
        // the workspace view model; no shortcut fires and e.Handled is left untouched.
        if (e.Handled || DataContext is not ScanWorkspaceViewModel vm)
        {
            return;
        }

        // When a system key (Alt+key) arrives, WPF puts VirtualKey in SystemKey and sets Key = System.
        // Recover the actual virtual key for comparison.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Modifiers are read once; later branches compare with ==, so extra modifiers stop a
        // match, e.g. Ctrl+Shift+A matches neither the split-mode nor the page-level Ctrl+A case.
        var modifiers = Keyboard.Modifiers;

        // Ctrl+/ → toggle keyboard reference (works even during ContentDialog)
        if ((modifiers & ModifierKeys.Control) == ModifierKeys.Control && key is Key.Divide or Key.OemQuestion)
        {
            // The Control test is a bitmask, so Ctrl+Shift+/ also toggles; because this check runs
            // before the dialog and text-input guards, it works even with focus in a text box.
            vm.IsShortcutOverlayVisible = !vm.IsShortcutOverlayVisible;
            e.Handled = true;
            return;
        }

        // Escape → close keyboard reference
        if (key == Key.Escape && vm.IsShortcutOverlayVisible)
        {
            // Escape closes the overlay only while it is visible; otherwise it falls through to
            // the mode and page handling below.
            vm.IsShortcutOverlayVisible = false;
            e.Handled = true;
            return;
        }

        // Suppress ALL single-key and modified shortcuts while a ContentDialog is visible.
        if (vm.IsQuickCreateOpen || HasAncestorOfType<ContentDialog>(e.OriginalSource as DependencyObject))
        {
            // Returns without setting Handled so the dialog or quick-create UI receives the key
            // itself; both the original source and keyboard focus are searched for a ContentDialog
            // ancestor.
            return;
        }

        // Suppress all remaining shortcuts while any text input or document viewer is focused.
        if (IsTextInputOrEditableFocused(e.OriginalSource as DependencyObject)
            || IsDocumentViewerFocused(e.OriginalSource as DependencyObject))
        {
            // Returning here leaves letters, Delete, Home, End and Ctrl+Z to the editor; only the
            // overlay keys above can act while such a control has focus.
            return;
        }

        // Crop mode shortcuts
        if (vm.IsCropModeActive)
        {
            // The modes form an else-if chain, so only the first active mode in the order crop,
            // erase, split, selector gets its keys; a key no mode case handles falls through to
            // the standard tables, e.g. R in crop mode still rotates.
            if (key == Key.Enter && modifiers == ModifierKeys.None)
            {
                // Enter → confirm crop
                CropApply_Click(this, new RoutedEventArgs());
                // The apply click handler is invoked directly with the page as sender and a fresh
                // RoutedEventArgs, so Enter follows the same path as the button.
                e.Handled = true;
                return;
            }
            // Escape is skipped when the source or focus lies inside the OCR data drawer so that
            // control can use it; every mode's cancel repeats this exclusion.
            if (key == Key.Escape && modifiers == ModifierKeys.None
                && !HasAncestorOfType<OcrDataDrawerControl>(e.OriginalSource as DependencyObject))
            {
                // Escape → cancel crop
                vm.CancelCropCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }
        // Erase mode shortcuts
        else if (vm.IsEraseModeActive)
        {
            if (key == Key.Enter && modifiers == ModifierKeys.None)
            {
                // Enter → apply erase
                EraseApply_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }
            if (key == Key.Escape && modifiers == ModifierKeys.None
                && !HasAncestorOfType<OcrDataDrawerControl>(e.OriginalSource as DependencyObject))
            {
                // Escape → cancel erase
                EraseCancel_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }
            if (key == Key.OemOpenBrackets && modifiers == ModifierKeys.None)
            {
                // In erase mode the bracket keys step the brush by a fixed 5 through
                // StepBrushSizeCommand, while outside the modes they use
                // Decrease/IncreaseBrushSizeCommand; UpdateBrushCursorVisual runs afterwards so
                // the canvas cursor reflects the new size.
                vm.StepBrushSizeCommand.Execute(-5);
                UpdateBrushCursorVisual();
                e.Handled = true;
                return;
            }
            if (key == Key.OemCloseBrackets && modifiers == ModifierKeys.None)
            {
                vm.StepBrushSizeCommand.Execute(5);
                UpdateBrushCursorVisual();
                e.Handled = true;
                return;
            }
            if (key == Key.X && modifiers == ModifierKeys.None)
            {
                // Same command as the no-modifier X in the table below; returning here means it
                // runs once per press.
                vm.CycleEraseModeCommand.Execute(null);
                e.Handled = true;
                return;
            }
            if (key == Key.Z && modifiers == ModifierKeys.Control)
            {
                // Ctrl+Z in erase mode undoes the last brush stroke and returns, so it never
                // reaches UndoImageProcessingCommand in the Ctrl table.
                EraseUndoStroke_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }
        }
        // Split mode shortcuts
        else if (vm.IsSplitModeActive)
        {
            if (key == Key.Enter && modifiers == ModifierKeys.None)
            {
                // Enter → apply split
                vm.ApplySplitCommand.Execute(null);
                e.Handled = true;
                return;
            }
            if (key == Key.Escape && modifiers == ModifierKeys.None
                && !HasAncestorOfType<OcrDataDrawerControl>(e.OriginalSource as DependencyObject))
            {
                // Escape → cancel split
                vm.CancelSplitCommand.Execute(null);
                e.Handled = true;
                return;
            }
            if (key == Key.Tab && modifiers == ModifierKeys.None)
            {
                // Tab → flip split direction
                vm.ToggleSplitDirectionCommand.Execute(null);
                // Marking Tab handled keeps it from moving keyboard focus while split mode is
                // active.
                e.Handled = true;
                return;
            }
            if (key == Key.A && modifiers == ModifierKeys.Control)
            {
                // Ctrl+A → reset ratio
                vm.ResetSplitRatioCommand.Execute(null);
                // Ctrl+A in split mode resets the ratio and returns, so SelectAllContextCommand in
                // the Ctrl table is not reached.
                e.Handled = true;
                return;
            }
        }
        // Selector-tool mode shortcuts
        else if (vm.IsSelectorToolActive)
        {
            if (key == Key.Enter && modifiers == ModifierKeys.None)
            {
                // Enter → apply the active selector tool
                vm.ApplyActiveToolCommand.Execute(null);
                // Selector-tool mode claims only Enter and Escape; every other key continues to
                // the standard tables.
                e.Handled = true;
                return;
            }
            if (key == Key.Escape && modifiers == ModifierKeys.None
                && !HasAncestorOfType<OcrDataDrawerControl>(e.OriginalSource as DependencyObject))
            {
                // Escape → cancel the active tool
                vm.CancelActiveToolCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        // Standard shortcuts (no modifier = single key)
        if (modifiers == ModifierKeys.None)
        {
            // Single-key shortcuts require no modifiers at all; keys not listed in this switch
            // leave e.Handled false.
            switch (key)
            {
                case Key.C:
                    vm.StartCropCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.E:
                    vm.StartEraseCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.M:
                    vm.StartSelectorToolCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.R:
                    vm.RotateRightCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.X:
                    vm.CycleEraseModeCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.OemOpenBrackets:
                    vm.DecreaseBrushSizeCommand.Execute(null);
                    UpdateBrushCursorVisual();
                    e.Handled = true;
                    break;
                case Key.OemCloseBrackets:
                    vm.IncreaseBrushSizeCommand.Execute(null);
                    UpdateBrushCursorVisual();
                    e.Handled = true;
                    break;
                case Key.Delete:
                    // Delete: when focus is IN the LayersCanvas (canvas/toolbar/flyout)
                    // and an editable non-image layer is selected, let the layer's native control capture Delete.
                    // Otherwise fall through to DeletePage.
                    if (IsDescendantOfElement(LayersCanvas, e.OriginalSource)
                        && vm.SelectedLayer is { } sel
                        && !sel.IsLocked
                        && sel.LayerType != LayerType.Image)
                    {
                        // Let the canvas/toolbar/flyout Delete pass through
                    }
                    else
                    {
                        // Reached when focus is outside LayersCanvas, no layer is selected, or the
                        // selected layer is locked or an image layer; e.g. Delete with a locked
                        // text layer selected in the canvas deletes the page.
                        vm.DeletePageCommand.Execute(null);
                        e.Handled = true;
                    }
                    break;
                case Key.PageDown:
                    vm.NavigateNextPageCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.PageUp:
                    vm.NavigatePreviousPageCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.Home:
                    vm.NavigateFirstPageCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.End:
                    vm.NavigateLastPageCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.F2:
                    // The tree's selection is renamed only when it is a DocumentNode; otherwise
                    // BeginInlineRenameCommand runs with no argument. Either way F2 is marked
                    // handled.
                    var selectedDoc = DocumentsTreeView.SelectedItem as DocumentNode;
                    if (selectedDoc is not null)
                    {
                        vm.RenameDocumentCommand.Execute(selectedDoc);
                    }
                    else
                    {
                        vm.BeginInlineRenameCommand.Execute(null);
                    }
                    e.Handled = true;
                    break;
                case Key.Escape:
                    // Route Escape in this order (page focus only):
                    //  1. Quick-create ContentDialog open       → suppressed by the catch-all earlier
                    //  2. Expand flyout open                    → close it (don't leave the page)
                    //  3. Margin setup flyout open              → close it
                    //  4. Processing pages selected             → cancel the active tool
                    //  5. Otherwise                             → do nothing
                    if (HasAncestorOfType<OcrDataDrawerControl>(e.OriginalSource as DependencyObject))
                    {
                        // Escape inside the OCR drawer is left unhandled so the drawer can act on
                        // it.
                        break;
                    }

                    // Escape with an unlocked layer selected in the canvas → let the canvas handle it
                    if (IsDescendantOfElement(LayersCanvas, e.OriginalSource)
                        && vm.SelectedLayer is { } selLayer
                        && !selLayer.IsLocked)
                    {
                        // With focus in the canvas and an unlocked layer selected, Escape is left
                        // unhandled for the canvas; unlike Delete, image layers count here too.
                        break;
                    }

                    if (vm.IsExpandFlyoutOpen)
                    {
                        // Only one flyout closes per press: the expand flyout first, then the
                        // margin flyout on the next Escape.
                        vm.IsExpandFlyoutOpen = false;
                        e.Handled = true;
                        break;
                    }
                    if (vm.IsMarginFlyoutOpen)
                    {
                        vm.IsMarginFlyoutOpen = false;
                        e.Handled = true;
                        break;
                    }
                    // Escape cancels the tool only when processing pages are selected; with none
                    // it stays unhandled and reaches other handlers.
                    if (vm.HasSelectedProcessingPages)
                    {
                        vm.CancelActiveToolCommand.Execute(null);
                        e.Handled = true;
                    }
                    break;
            }
        }
        // Shift+key shortcuts
        else if (modifiers == ModifierKeys.Shift)
        {
            // Shift-only shortcuts; Shift+C toggles the expand flyout, which the plain Escape case
            // above can close.
            switch (key)
            {
                case Key.C:
                    vm.ToggleExpandFlyoutCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.R:
                    vm.RotateLeftCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.F2:
                {
                    // Shift+F2 opens page details, while plain F2 above renames the document.
                    vm.OpenEditPageDetailsCommand.Execute(null);
                    e.Handled = true;
                    break;
                }
            }
        }
        // Ctrl+key shortcuts
        else if (modifiers == ModifierKeys.Control)
        {
            // Ctrl-only shortcuts; in erase and split modes Ctrl+Z and Ctrl+A were already claimed
            // above and never get here.
            switch (key)
            {
                case Key.A:
                    vm.SelectAllContextCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.Z:
                    vm.UndoImageProcessingCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.Y:
                    vm.RedoImageProcessingCommand.Execute(null);
                    e.Handled = true;
                    break;
            }
        }
        // Ctrl+Shift+key shortcuts
        else if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            switch (key)
            {
                case Key.Z:
                    // Ctrl+Shift+Z restores the page rather than redoing; redo is Ctrl+Y.
                    vm.RestorePageCommand.Execute(null);
                    e.Handled = true;
                    break;
            }
        }
    }

    /// <summary>
    /// Steps one level up whichever tree the node belongs to. Content elements are not visuals, so
    /// their content parent comes from ContentOperations, falling back to
    /// FrameworkContentElement.Parent. Visuals and Visual3D use the visual parent, falling back to
    /// the logical parent when it is null. Other nodes use the logical parent. Returns null at a
    /// root or on null input.
    /// </summary>
    private static DependencyObject? GetParentDependencyObject(DependencyObject? current)
    {
        if (current is null)
        {
            return null;
        }

        if (current is ContentElement contentElement)
        {
            var parent = ContentOperations.GetParent(contentElement);
            return parent ?? (contentElement as FrameworkContentElement)?.Parent;
        }

        if (current is Visual or Visual3D)
        {
            return VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
        }

        return LogicalTreeHelper.GetParent(current);
    }

    /// <summary>
    /// The walk stops at the nearest TextBoxBase or PasswordBox and answers with its visible and
    /// enabled state. A ComboBox counts only when editable or open; a closed non-editable one is
    /// walked past. A ComboBoxItem counts regardless of state.
    /// </summary>
    private static bool IsTextInputOrEditableElement(DependencyObject? start)
    {
        for (var current = start; current is not null; current = GetParentDependencyObject(current))
        {
            if (current is TextBoxBase textBox)
            {
                return textBox.IsVisible && textBox.IsEnabled;
            }

            if (current is System.Windows.Controls.PasswordBox passwordBox)
            {
                return passwordBox.IsVisible && passwordBox.IsEnabled;
            }

            if (current is ComboBox comboBox)
            {
                if (comboBox.IsEditable || comboBox.IsDropDownOpen)
                {
                    return comboBox.IsVisible && comboBox.IsEnabled;
                }
            }

            if (current is ComboBoxItem)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true when the given original source, the keyboard-focused element
    /// or the page's logically focused element sits inside a text editing control
    /// (TextBox, RichTextBox, PasswordBox, an editable or open ComboBox, or a
    /// ComboBoxItem). This guard is applied in HandleWorkspacePreviewKeyDown
    /// before any single-key shortcut is dispatched, so that typing letters or
    /// accelerators inside a text field never triggers page shortcuts.
    /// </summary>
    private bool IsTextInputOrEditableFocused(object? originalSource = null)
    {
        // All three sources are checked because a preview event's original source, keyboard focus
        // and the page's logical focus can differ; any one being inside an editor suppresses
        // shortcuts.
        return IsTextInputOrEditableElement(originalSource as DependencyObject)
            || IsTextInputOrEditableElement(Keyboard.FocusedElement as DependencyObject)
            || IsTextInputOrEditableElement(FocusManager.GetFocusedElement(this) as DependencyObject);
    }

    /// <summary>
    /// Any visible FlowDocument scroll, page or reader viewer among the ancestors counts; hidden
    /// ones are walked past and the search continues upward.
    /// </summary>
    private static bool IsDocumentViewerElement(DependencyObject? start)
    {
        for (var current = start; current is not null; current = GetParentDependencyObject(current))
        {
            if (current is FlowDocumentScrollViewer flowScrollViewer && flowScrollViewer.IsVisible)
            {
                return true;
            }

            if (current is FlowDocumentPageViewer flowPageViewer && flowPageViewer.IsVisible)
            {
                return true;
            }

            if (current is FlowDocumentReader flowReader && flowReader.IsVisible)
            {
                return true;
            }
        }

        return false;
    }

    private bool IsDocumentViewerFocused(object? originalSource = null)
    {
        // Uses the same three sources as the text-input check, so a focused viewer suppresses
        // shortcuts even when the key event came from elsewhere.
        return IsDocumentViewerElement(originalSource as DependencyObject)
            || IsDocumentViewerElement(Keyboard.FocusedElement as DependencyObject)
            || IsDocumentViewerElement(FocusManager.GetFocusedElement(this) as DependencyObject);
    }

    /// <summary>
    /// Checks the original source and keyboard focus only, not the page's logical focus.
    /// </summary>
    private static bool HasAncestorOfType<T>(object? originalSource) where T : DependencyObject
    {
        return FindAncestorOfType<T>(originalSource as DependencyObject) is not null
            || FindAncestorOfType<T>(Keyboard.FocusedElement as DependencyObject) is not null;
    }

    /// <summary>
    /// Returns the nearest match, testing start itself first; null when nothing matches or start is
    /// null.
    /// </summary>
    private static T? FindAncestorOfType<T>(DependencyObject? start) where T : DependencyObject
    {
        for (var current = start; current is not null; current = GetParentDependencyObject(current))
        {
            if (current is T typed)
            {
                return typed;
            }
        }

        return null;
    }

    /// <summary>
    /// Keyboard focus is used only when originalSource is not a DependencyObject, e.g. null; the
    /// root itself counts as its own descendant.
    /// </summary>
    private static bool IsDescendantOfElement(DependencyObject? root, object? originalSource)
    {
        if (root is null)
        {
            return false;
        }

        var start = originalSource as DependencyObject ?? Keyboard.FocusedElement as DependencyObject;
        for (var current = start; current is not null; current = GetParentDependencyObject(current))
        {
            if (ReferenceEquals(current, root))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Any mouse press on the overlay closes it; marking it handled stops the press from routing
    /// further.
    /// </summary>
    private void ShortcutOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ScanWorkspaceViewModel vm)
        {
            vm.IsShortcutOverlayVisible = false;
            e.Handled = true;
        }
    }

    /// <summary>
    /// The close button hides the overlay but does not mark the click handled.
    /// </summary>
    private void ShortcutOverlayClose_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ScanWorkspaceViewModel vm)
        {
            vm.IsShortcutOverlayVisible = false;
        }
    }

    private void ToggleDocumentTreePanel_Click(object sender, RoutedEventArgs e)
    {
        // Collapsing records min and max, defaulting to 200 and 600 when not positive, and a width
        // taken from ActualWidth, then an absolute Width, then 280, clamped into range; e.g.
        // ActualWidth 650 with MaxWidth 600 saves 600. MinWidth is zeroed as well, since a
        // positive MinWidth would keep the column from reaching width 0.
        _isDocTreePanelCollapsed = !_isDocTreePanelCollapsed;
        if (_isDocTreePanelCollapsed)
        {
            var min = DocumentTreeColumnDef.MinWidth > 0 ? DocumentTreeColumnDef.MinWidth : 200;
            var max = DocumentTreeColumnDef.MaxWidth > 0 ? DocumentTreeColumnDef.MaxWidth : 600;
            var width = DocumentTreeColumnDef.ActualWidth > 0
                ? DocumentTreeColumnDef.ActualWidth
                : DocumentTreeColumnDef.Width is { IsAbsolute: true, Value: > 0 } savedWidth
                    ? savedWidth.Value
                    : 280;
            _savedDocTreeMinWidth = min;
            _savedDocTreeMaxWidth = max;
            _savedDocTreeWidth = new GridLength(Math.Clamp(width, min, max));
            DocumentTreeColumnDef.MinWidth = 0;
            DocumentTreeColumnDef.MaxWidth = 0;
            DocumentTreeColumnDef.Width = new GridLength(0);
            DocumentTreePanelBorder.Visibility = Visibility.Collapsed;
            LeftGridSplitter.Visibility = Visibility.Collapsed;
            ToggleDocumentTreePanelButton.Margin = new Thickness(0);
            ToggleDocTreeIcon.Symbol = SymbolRegular.ChevronRight24;
            ToggleDocumentTreePanelButton.ToolTip = Loc("ScanWorkspace.ShowDocumentTreePanel");
        }
        else
        {
            // The saved max is kept only if it is at least the saved min, else 600; e.g. saved min
            // 250, max 600, width 700 restores a width of 600.
            var restoredMin = _savedDocTreeMinWidth > 0 ? _savedDocTreeMinWidth : 200;
            var restoredMax = _savedDocTreeMaxWidth >= restoredMin ? _savedDocTreeMaxWidth : 600;
            var restoredWidth = _savedDocTreeWidth is { IsAbsolute: true, Value: > 0 } saved ? saved.Value : 280;
            DocumentTreeColumnDef.MaxWidth = restoredMax;
            DocumentTreeColumnDef.MinWidth = restoredMin;
            DocumentTreeColumnDef.Width = new GridLength(Math.Clamp(restoredWidth, restoredMin, restoredMax));
            DocumentTreePanelBorder.Visibility = Visibility.Visible;
            LeftGridSplitter.Visibility = Visibility.Visible;
            ToggleDocumentTreePanelButton.Margin = new Thickness(-11, 0, 0, 0);
            ToggleDocTreeIcon.Symbol = SymbolRegular.ChevronLeft24;
            ToggleDocumentTreePanelButton.ToolTip = Loc("ScanWorkspace.HideDocumentTreePanel");
        }
    }

    public void EnsureDocumentTreeVisible()
    {
        // Repeats the restore branch of the toggle and also runs when the flag says expanded but
        // the border is not visible, so it brings the two back into agreement. It does not capture
        // current sizes.
        if (_isDocTreePanelCollapsed || DocumentTreePanelBorder.Visibility != Visibility.Visible)
        {
            _isDocTreePanelCollapsed = false;
            var min = _savedDocTreeMinWidth > 0 ? _savedDocTreeMinWidth : 200;
            var max = _savedDocTreeMaxWidth >= min ? _savedDocTreeMaxWidth : 600;
            var width = _savedDocTreeWidth is { IsAbsolute: true, Value: > 0 } saved ? saved.Value : 280;
            DocumentTreeColumnDef.MaxWidth = max;
            DocumentTreeColumnDef.MinWidth = min;
            DocumentTreeColumnDef.Width = new GridLength(Math.Clamp(width, min, max));
            DocumentTreePanelBorder.Visibility = Visibility.Visible;
            LeftGridSplitter.Visibility = Visibility.Visible;
            ToggleDocumentTreePanelButton.Margin = new Thickness(-11, 0, 0, 0);
            ToggleDocTreeIcon.Symbol = SymbolRegular.ChevronLeft24;
            ToggleDocumentTreePanelButton.ToolTip = Loc("ScanWorkspace.HideDocumentTreePanel");
        }
    }

    public void EnsureThumbnailStripVisible()
    {
        // Runs when either the flag or the border's visibility says hidden; only visibility, icon
        // and tooltip change, as the strip keeps no saved sizes.
        if (_isThumbnailStripCollapsed || ThumbnailStripBorder.Visibility != Visibility.Visible)
        {
            _isThumbnailStripCollapsed = false;
            ThumbnailStripBorder.Visibility = Visibility.Visible;
            ToggleThumbnailIcon.Symbol = SymbolRegular.ChevronDown24;
            ToggleThumbnailStripButton.ToolTip = Loc("ScanWorkspace.HideThumbnailStrip");
        }
    }

    private void ToggleThumbnailStrip_Click(object sender, RoutedEventArgs e)
    {
        // The flag is flipped first, and visibility, icon and tooltip follow its new value; the
        // chevron points down while the strip is shown and up while hidden.
        _isThumbnailStripCollapsed = !_isThumbnailStripCollapsed;
        if (_isThumbnailStripCollapsed)
        {
            ThumbnailStripBorder.Visibility = Visibility.Collapsed;
            ToggleThumbnailIcon.Symbol = SymbolRegular.ChevronUp24;
            ToggleThumbnailStripButton.ToolTip = Loc("ScanWorkspace.ShowThumbnailStrip");
        }
        else
        {
            ThumbnailStripBorder.Visibility = Visibility.Visible;
            ToggleThumbnailIcon.Symbol = SymbolRegular.ChevronDown24;
            ToggleThumbnailStripButton.ToolTip = Loc("ScanWorkspace.HideThumbnailStrip");
        }
    }
}
