/*
 * Drives the scan workspace's thumbnail strip and its inline page editing. It syncs the selection
 * when a document node is expanded and turns wheel input into horizontal scrolling. It runs
 * drag-and-drop reordering with an insertion marker, handles inline renaming and the page details
 * dialog, and inserts naming tokens into the template box. Dragging relies on page fields shared
 * across handlers: left-button down records _thumbnailDragStartPoint and sets
 * _isDraggingThumbnail, mouse move starts DoDragDrop once past the system threshold, DragOver
 * keeps _currentInsertionAdorner in place, and Drop clears it before asking the view model to move
 * the page. Async handler bodies go through SafeDialogAsync, so their failures become warning
 * dialogs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RenreLin.Application.Services;
using RenreLin.ViewModels;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Page = System.Windows.Controls.Page;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using ScrollViewer = System.Windows.Controls.ScrollViewer;

namespace RenreLin.Views.Pages;

public partial class ScanWorkspacePage : Page
{
    /// <summary>
    /// Only nodes found in viewModel.Documents are synced, so expanding any other tree item leaves
    /// the selection alone.
    /// </summary>
    private void DocumentsTreeView_ItemExpanded(object sender, RoutedEventArgs e)
    {
        // Guard against calls happening when ViewModel or internal roots are not ready yet
        if (DataContext is not ScanWorkspaceViewModel viewModel || viewModel.IsLoadingPages)
            return;

        if (e.OriginalSource is TreeViewItem item && item.DataContext is DocumentNode node && viewModel.Documents.Contains(node))
        {
            // Also set the expanded node as the selected document for context (e.g. import)
            viewModel.SelectedDocument = node.Document;
            viewModel.SelectedDocumentNode = node;
            // Runs after both SelectedDocument and SelectedDocumentNode point at the expanded
            // node.
            viewModel.NotifySelectedDocumentPagesChanged();
            
            // If current selected page is not in this document, select first page of this document
            if (viewModel.SelectedPage is null || !node.Pages.Any(p => p.Id == viewModel.SelectedPage.Id))
            {
                // Prefers the first page that is not deleted and falls back to the first page.
                // Example: pages [A (deleted), B, C] give B, and all-deleted pages give A. An
                // empty document gives null.
                viewModel.SelectedPage = node.Pages.FirstOrDefault(p => !p.IsDeleted) ?? node.Pages.FirstOrDefault();
            }
        }
    }

    private void ThumbnailsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox listBox && listBox.SelectedItem is not null)
        {
            // Also runs for selections made in code, such as the page chosen on tree expansion, so
            // the selected thumbnail is always scrolled into view.
            listBox.ScrollIntoView(listBox.SelectedItem);
        }
    }

    private void ThumbnailsListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is DependencyObject dependencyObject)
        {
            // FindDescendant searches depth-first and returns the first ScrollViewer it finds,
            // which is the one in the list box's own template.
            var scrollViewer = FindDescendant<ScrollViewer>(dependencyObject);
            if (scrollViewer is not null)
            {
                // A negative Delta (wheel turned toward the user) scrolls right by two lines, and
                // any other value, zero included, scrolls left by two. The vertical wheel
                // therefore pages through the horizontal strip.
                if (e.Delta < 0)
                {
                    scrollViewer.LineRight();
                    scrollViewer.LineRight();
                }
                else
                {
                    scrollViewer.LineLeft();
                    scrollViewer.LineLeft();
                }
                // Marked handled only when a ScrollViewer was found; without one, the list box
                // keeps its default wheel handling.
                e.Handled = true;
            }
        }
    }

    private void ThumbnailItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBoxItem listBoxItem)
        {
            // Selecting on the preview event means the item under the pointer is already selected
            // when its context menu reads the selection.
            listBoxItem.IsSelected = true;
            // Intentionally do not set e.Handled = true.
            // This allows the event to continue up the visual tree, so the context menu opens,
            // but the selection is processed first.
            listBoxItem.Focus();
        }
    }

    private void ThumbnailItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // If the click is on the CheckBox or TextBox, let them handle the click natively
        if (FindAncestor<System.Windows.Controls.CheckBox>(e.OriginalSource as DependencyObject) is not null)
        {
            // Clearing the flag keeps a later mouse move that began inside the checkbox from
            // turning into a page drag.
            _isDraggingThumbnail = false;
            return;
        }
        if (FindAncestor<System.Windows.Controls.TextBox>(e.OriginalSource as DependencyObject) is not null)
        {
            _isDraggingThumbnail = false;
            return;
        }

        // Do not set e.Handled = true here so that Ctrl/Shift click selection logic works.
        _thumbnailDragStartPoint = e.GetPosition(null);
        // GetPosition(null) is relative to the window root, and the mouse-move handler measures
        // against the same reference.
        _isDraggingThumbnail = true;
    }

    private void ThumbnailItem_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // The flag is cleared as soon as the left button is no longer pressed, so a drag can only
        // start from a press that began on a thumbnail.
        if (!_isDraggingThumbnail || e.LeftButton != MouseButtonState.Pressed)
        {
            _isDraggingThumbnail = false;
            return;
        }

        var currentPosition = e.GetPosition(null);
        var diff = _thumbnailDragStartPoint - currentPosition;

        // Either axis can start the drag. Example: with a horizontal minimum of 4, a 5-pixel
        // sideways move starts it even with no vertical movement.
        if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
            Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
        {
            // Cleared before DoDragDrop, which blocks until the drop ends, so moves reported
            // afterwards cannot start a second drag.
            _isDraggingThumbnail = false; // Drag has started

            if (sender is ListBoxItem listBoxItem && listBoxItem.DataContext is PageViewModel pageViewModel)
            {
                // The format string must match the one checked in DragOver and Drop. The payload
                // is the PageViewModel instance itself.
                var dragData = new DataObject("ScanWorkspacePage_PageFormat", pageViewModel);
                DragDrop.DoDragDrop(listBoxItem, dragData, DragDropEffects.Move);
            }
        }
    }

    private void ThumbnailsListBox_DragOver(object sender, DragEventArgs e)
    {
        // Data without the page format is refused and any marker left over from an earlier valid
        // drag is removed.
        if (!e.Data.GetDataPresent("ScanWorkspacePage_PageFormat"))
        {
            e.Effects = DragDropEffects.None;
            RemoveInsertionAdorner();
            e.Handled = true;
            return;
        }

        e.Effects = DragDropEffects.Move;
        e.Handled = true;

        // Target zone calculation
        if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) is ListBoxItem targetItem)
        {
            var position = e.GetPosition(targetItem);
            // The midpoint decides the side. Example: on an item 120 wide, X = 70 means after, and
            // X = 60 or exactly 60 means before.
            bool isAfter = position.X > (targetItem.ActualWidth / 2);
            ShowInsertionAdorner(targetItem, isAfter);
        }
        else if (sender is ListBox listBox && listBox.Items.Count > 0)
        {
            // If dropping near the end, we might just want to show at end
            if (listBox.ItemContainerGenerator.ContainerFromIndex(listBox.Items.Count - 1) is UIElement lastItem)
            {
                ShowInsertionAdorner(lastItem, true);
            }
            else
            {
                RemoveInsertionAdorner();
            }
        }
        else
        {
            RemoveInsertionAdorner();
        }
    }

    private void ThumbnailsListBox_DragLeave(object sender, DragEventArgs e)
    {
        // Only remove adorner when mouse leaves the listbox
        if (sender is ListBox listBox)
        {
            var position = e.GetPosition(listBox);
            // DragLeave also fires when the pointer crosses between child elements. The bounds
            // check removes the marker only once the pointer is outside the list box; points on
            // the edge count as inside.
            if (position.X < 0 || position.Y < 0 || position.X > listBox.ActualWidth || position.Y > listBox.ActualHeight)
            {
                RemoveInsertionAdorner();
            }
        }
        else
        {
            RemoveInsertionAdorner();
        }
    }

    private void ThumbnailsListBox_Drop(object sender, DragEventArgs e)
    {
        // SafeDialogAsync runs this body synchronously until its first await, so the drag data and
        // positions are read while the event arguments are still live.
        SafeDialogAsync(LocalizationService.Instance["swcs.S008"], async () =>
        {
            // Removed first, so the marker disappears even when one of the checks below returns
            // early.
            RemoveInsertionAdorner();

            if (!e.Data.GetDataPresent("ScanWorkspacePage_PageFormat"))
                return;

            if (e.Data.GetData("ScanWorkspacePage_PageFormat") is not PageViewModel draggedPage)
                return;

            if (DataContext is not ScanWorkspaceViewModel viewModel)
                return;

            if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) is ListBoxItem targetItem && 
                targetItem.DataContext is PageViewModel targetPage)
            {
                var position = e.GetPosition(targetItem);
                // Uses the same midpoint rule as DragOver, so the drop matches the side the marker
                // showed.
                bool isAfter = position.X > (targetItem.ActualWidth / 2);
                await viewModel.ReorderOrMovePageAsync(draggedPage, targetPage, isAfter);
            }
            else if (viewModel.SelectedDocumentNode is not null)
            {
                // A drop outside any item appends the page to the end of the selected document.
                // With no selected node, the drop does nothing.
                await viewModel.ReorderOrMovePageToEndAsync(draggedPage, viewModel.SelectedDocumentNode.Document.Id);
            }
        });
    }

    private void ShowInsertionAdorner(UIElement targetElement, bool isAfter)
    {
        // DragOver fires repeatedly. This early return keeps the marker from being rebuilt while
        // the target and side are unchanged.
        if (_currentInsertionAdorner is not null &&
            _currentInsertionAdorner.AdornedElement == targetElement &&
            _currentInsertionAdorner.IsAfter == isAfter)
            return;

        RemoveInsertionAdorner();

        var adornerLayer = AdornerLayer.GetAdornerLayer(targetElement);
        if (adornerLayer is not null)
        {
            // Only one marker exists at a time. If the element has no adorner layer, the field
            // stays null after the removal above.
            _currentInsertionAdorner = new ThumbnailInsertionAdorner(targetElement, isAfter);
            adornerLayer.Add(_currentInsertionAdorner);
        }
    }

    private void RemoveInsertionAdorner()
    {
        if (_currentInsertionAdorner is not null)
        {
            // The layer is looked up again from the adorned element rather than stored with the
            // marker.
            var adornerLayer = AdornerLayer.GetAdornerLayer(_currentInsertionAdorner.AdornedElement);
            adornerLayer?.Remove(_currentInsertionAdorner);
            _currentInsertionAdorner = null;
        }
    }

    private void DisableParentScrollViewer()
    {
        // Climbs from the page to the root, disabling scroll bars and panning on each enclosing
        // ScrollViewer. Visual nodes use the visual tree, and others use the logical tree, since
        // VisualTreeHelper.GetParent accepts only Visual or Visual3D.
        DependencyObject parent = this;
        while (parent != null)
        {
            if (parent is ScrollViewer scrollViewer)
            {
                // Disable any mouse-wheel auto-scrolling logic
                scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                scrollViewer.PanningMode = PanningMode.None;
            }
            parent = parent is Visual || parent is System.Windows.Media.Media3D.Visual3D 
                ? VisualTreeHelper.GetParent(parent) 
                : LogicalTreeHelper.GetParent(parent);
        }
    }

    /// <summary>
    /// The starting element itself is tested first, so a click directly on a CheckBox finds that
    /// CheckBox. The logical-tree fallback lets text elements such as a Run inside a TextBlock
    /// climb to their host.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        do
        {
            if (current is T t)
                return t;
            
            current = current is Visual || current is System.Windows.Media.Media3D.Visual3D 
                ? VisualTreeHelper.GetParent(current) 
                : LogicalTreeHelper.GetParent(current);
        }
        while (current is not null);
        return null;
    }

    /// <summary>
    /// Returns true when current is parent itself, and otherwise walks up with the same
    /// visual-or-logical rule as FindAncestor.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject? current, DependencyObject parent)
    {
        while (current is not null)
        {
            if (current == parent)
                return true;
            current = current is Visual || current is System.Windows.Media.Media3D.Visual3D 
                ? VisualTreeHelper.GetParent(current) 
                : LogicalTreeHelper.GetParent(current);
        }
        return false;
    }

    /// <summary>
    /// Searches the visual tree only, depth-first in child order, and never tests parent itself.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject parent) where T : DependencyObject
    {
        if (parent is null) return null;
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t) return t;
            var descendant = FindDescendant<T>(child);
            if (descendant is not null) return descendant;
        }
        return null;
    }

    private static string Loc(string key) => LocalizationService.Instance.GetString(key);

    /// <summary>
    /// Wraps an async event handler body so that unhandled exceptions surface
    /// as user-visible error dialogs instead of crashing the WPF Dispatcher.
    /// </summary>
    private async void SafeDialogAsync(string operationName, Func<Task> body)
    {
        // Because this is async void, callers get control back at the first unfinished await, and
        // exceptions cannot reach them. Both catch blocks exist so nothing escapes to the
        // Dispatcher.
        try
        {
            await body();
        }
        catch (OperationCanceledException)
        {
            // User cancelled — silently ignore.
        }
        catch (Exception ex)
        {
            try
            {
                // The message combines the caller's operation name with the exception's message
                // text.
                System.Windows.MessageBox.Show(
                    LocalizationService.Instance.Format("swcI.T005", operationName, ex.Message),
                    LocalizationService.Instance["swcs.S001"],
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
            catch
            {
                // Last-resort: if even the dialog fails, swallow to prevent dispatcher crash.
            }
        }
    }

    private static async Task SafeCommitInlineRenameAsync(ScanWorkspaceViewModel viewModel, RenreLin.ViewModels.PageViewModel pageVm)
    {
        try
        {
            // Awaiting inside the try catches faults from the returned task as well as exceptions
            // thrown before it starts.
            await viewModel.CommitInlineRenameCommand.ExecuteAsync(pageVm);
        }
        catch (Exception)
        {
            // LostKeyboardFocus is a void WPF event handler — uncaught exceptions
            // here propagate to the Dispatcher and trigger "Exception signature is: CLR".
            // The command already does a DB update + full page reload; if it fails
            // the user simply reverts to the original name, which is acceptable.
        }
    }

    private void ViewModel_RequestShowPageDetailsDialog(object? sender, EventArgs e)
    {
        SafeDialogAsync(LocalizationService.Instance["swcs.S003"], async () =>
        {
            if (DataContext is not ScanWorkspaceViewModel viewModel)
                return;

            // The dialog content is built in code from two labelled text boxes.
            var stackPanel = new System.Windows.Controls.StackPanel();

            var nameLabel = new System.Windows.Controls.TextBlock { Text = Loc("ScanWorkspace.PageDetailsNameLabel"), FontSize = 12, Margin = new System.Windows.Thickness(0, 0, 0, 4), Foreground = (System.Windows.Media.Brush)FindResource("TextFillColorSecondaryBrush") };
            var nameBox = new Wpf.Ui.Controls.TextBox { PlaceholderText = Loc("ScanWorkspace.PageDetailsNamePlaceholder") }; nameBox.Margin = new System.Windows.Thickness(0, 0, 0, 16); nameBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            // The TwoWay binding with PropertyChanged pushes every keystroke straight into
            // SelectedPageCustomName on the view model.
            nameBox.SetBinding(Wpf.Ui.Controls.TextBox.TextProperty, new System.Windows.Data.Binding("SelectedPageCustomName") { Source = viewModel, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });

            var notesLabel = new System.Windows.Controls.TextBlock { Text = Loc("ScanWorkspace.PageDetailsNotesLabel"), FontSize = 12, Margin = new System.Windows.Thickness(0, 0, 0, 4), Foreground = (System.Windows.Media.Brush)FindResource("TextFillColorSecondaryBrush") };
            var notesBox = new Wpf.Ui.Controls.TextBox { PlaceholderText = Loc("ScanWorkspace.PageDetailsNotesPlaceholder"), AcceptsReturn = true, TextWrapping = System.Windows.TextWrapping.Wrap, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Height = 100 }; notesBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            notesBox.SetBinding(Wpf.Ui.Controls.TextBox.TextProperty, new System.Windows.Data.Binding("SelectedPageNotes") { Source = viewModel, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });

            stackPanel.Children.Add(nameLabel);
            stackPanel.Children.Add(nameBox);
            stackPanel.Children.Add(notesLabel);
            stackPanel.Children.Add(notesBox);

            var dialog = new ContentDialog { Title = Loc("ScanWorkspace.PageDetailsTitle"), Content = stackPanel };
            dialog.PrimaryButtonText = Loc("Common.Save");
            dialog.CloseButtonText = Loc("Common.Cancel");
            dialog.DefaultButton = ContentDialogButton.Primary;

            // Use the injected ContentDialogService to show the dialog.
            var result = await _contentDialogService.ShowAsync(dialog, CancellationToken.None);
            // Only the primary (Save) button runs SavePageDetailsCommand. Cancel or closing skips
            // it, and the bound properties keep whatever was typed.
            if (result == ContentDialogResult.Primary)
            {
                await viewModel.SavePageDetailsCommand.ExecuteAsync(null);
            }
        });
    }

    private void ThumbNameTextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only handle clicks from the main name presenter: single click should not interfere
        // with list selection behavior.
        if (DataContext is not ScanWorkspaceViewModel viewModel)
            return;

        if (sender is not FrameworkElement fe || fe.DataContext is not RenreLin.ViewModels.PageViewModel pageVm)
            return;

        // Single clicks return untouched so list selection works; only a double click (ClickCount
        // of 2 or more) starts renaming.
        if (e.ClickCount < 2)
            return;

        // The press already set the drag flag in the preview handler. Clearing it keeps the double
        // click from turning into a drag, and Handled stops further routing of the click.
        _isDraggingThumbnail = false;
        e.Handled = true;

        viewModel.BeginInlineRenameCommand.Execute(pageVm);
    }

    private void ThumbNameEditor_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox tb)
            return;

        // Fires on hide as well as show; only the show case moves focus.
        if (!tb.IsVisible)
            return;

        // Queued at Input priority, which runs after the higher Render and Loaded work, so focus
        // is moved once the newly shown box is laid out. SelectAll then lets typing replace the
        // whole name.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                tb.Focus();
                System.Windows.Input.Keyboard.Focus(tb);
                tb.SelectAll();
            }
            catch (Exception)
            {
                // Intentionally swallow. This is a focus/selection nicety and can throw
                // when the element is partially attached during rapid page change.
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void ThumbNameEditor_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        SafeDialogAsync(LocalizationService.Instance["swcs.S006"], async () =>
        {
            if (DataContext is not ScanWorkspaceViewModel viewModel)
                return;

            if (sender is not FrameworkElement fe || fe.DataContext is not RenreLin.ViewModels.PageViewModel pageVm)
                return;

            // Only Enter, Tab and Escape are handled. Handled is set before each await, while the
            // key event is still routing, so the key does not reach the text box.
            switch (e.Key)
            {
                case Key.Enter:
                    e.Handled = true;
                    await viewModel.CommitInlineRenameCommand.ExecuteAsync(pageVm);
                    break;

                case Key.Tab:
                    e.Handled = true;
                    await viewModel.CommitInlineRenameAndMoveNextCommand.ExecuteAsync(pageVm);
                    break;

                case Key.Escape:
                    e.Handled = true;
                    viewModel.CancelInlineRenameCommand.Execute(pageVm);
                    break;
            }
        });
    }

    private void ThumbNameEditor_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        // LostKeyboardFocus is a void WPF event handler.  Any exception thrown
        // from awaited code inside it (e.g. a SQLite UNIQUE violation) would
        // propagate to the Dispatcher as "Exception signature is: CLR" with no
        // useful call stack.  SafeCommitInlineRenameAsync catches those here
        // so that they do not crash the app.
        if (DataContext is not ScanWorkspaceViewModel viewModel)
            return;

        if (sender is not FrameworkElement fe || fe.DataContext is not RenreLin.ViewModels.PageViewModel pageVm)
            return;

        // Commits only while the page is in rename state, so losing focus outside renaming has no
        // effect.
        if (!pageVm.IsRenaming)
            return;

        // Fire-and-forget; SafeCommitInlineRenameAsync catches any failure itself.
        _ = SafeCommitInlineRenameAsync(viewModel, pageVm);
    }

    private void NamingTokenChip_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The token to insert comes from the chip's Tag, and chips without a string Tag are
        // ignored.
        if (sender is not FrameworkElement fe || fe.Tag is not string token)
        {
            return;
        }

        var textBox = NamingTemplateTextBox;
        var text = textBox.Text ?? string.Empty;
        var caret = textBox.CaretIndex;
        // A caret outside 0..Length is clamped to the end of the text.
        if (caret < 0 || caret > text.Length)
        {
            caret = text.Length;
        }

        // Example: text "Scan_01", caret 5, token "X" gives "Scan_X01" with the caret moved to 6.
        var newText = text.Insert(caret, token);
        textBox.Text = newText;
        // Replacing Text moves the caret, so it is set afterwards to just past the inserted token,
        // and focus returns to the box so typing can continue.
        textBox.CaretIndex = caret + token.Length;
        textBox.Focus();
    }
}
