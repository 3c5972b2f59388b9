/*
 * Builds and shows the workspace page's dialogs in code whenever the ScanWorkspaceViewModel raises
 * a request event, and handles small tree-view, quick-create and menu-button interactions. Each
 * dialog handler first checks that DataContext is a ScanWorkspaceViewModel, builds its controls,
 * and awaits _contentDialogService.ShowAsync. Only on the primary result does it call back into
 * the view model to apply, save, export, rename or delete. The two page-order handlers catch show
 * failures themselves, while the others pass their body and a localized title to SafeDialogAsync.
 * Values typed into a dialog are read from its controls only after it closes, so nothing is
 * written back while it is open.
 */
using RenreLin.Shared;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RenreLin.ViewModels;
using RenreLin.Application.Services;
using CommunityToolkit.Mvvm.Input;

namespace RenreLin.Views.Pages;

public partial class ScanWorkspacePage
{
    /// <summary>
    /// Shows the detected page order as a grid before it is applied. The primary button runs
    /// ApplyDetectedPageOrderCommand. A close, or any exception while showing the dialog, runs
    /// CancelPageOrderPreviewCommand instead, so every path other than Apply ends by cancelling the
    /// preview.
    /// </summary>
    private async void ViewModel_RequestShowPageOrderPreview(object? sender, EventArgs e)
    {
        if (DataContext is not ScanWorkspaceViewModel viewModel)
        {
            return;
        }

        var loc = LocalizationService.Instance;
        var grid = new GridView();
        // The grid is built in code, so the thumbnail cell uses a FrameworkElementFactory: a 40×52
        // uniform-stretch Image whose Source binds ThumbnailPath through ImageCacheConverter, with
        // 80 passed as the converter parameter.
        var thumbTemplate = new System.Windows.DataTemplate();
        var img = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
        img.SetValue(WidthProperty, 40.0);
        img.SetValue(HeightProperty, 52.0);
        img.SetValue(System.Windows.Controls.Image.StretchProperty, System.Windows.Media.Stretch.Uniform);
        img.SetBinding(System.Windows.Controls.Image.SourceProperty,
            new System.Windows.Data.Binding("ThumbnailPath")
            {
                Converter = new ImageCacheConverter(),
                ConverterParameter = 80
            });
        thumbTemplate.VisualTree = img;
        grid.Columns.Add(new GridViewColumn
        {
            Header = loc.GetString("ScanWorkspace.PageOrderColumnThumbnail"),
            CellTemplate = thumbTemplate,
            Width = 52
        });
        grid.Columns.Add(new GridViewColumn { Header = loc.GetString("ScanWorkspace.PageOrderColumnOld"), DisplayMemberBinding = new System.Windows.Data.Binding("OldPosition"), Width = 70 });
        grid.Columns.Add(new GridViewColumn { Header = loc.GetString("ScanWorkspace.PageOrderColumnNew"), DisplayMemberBinding = new System.Windows.Data.Binding("NewPosition"), Width = 70 });
        grid.Columns.Add(new GridViewColumn { Header = loc.GetString("ScanWorkspace.PageOrderColumnName"), DisplayMemberBinding = new System.Windows.Data.Binding("Label"), Width = 210 });
        grid.Columns.Add(new GridViewColumn { Header = loc.GetString("ScanWorkspace.PageOrderColumnDetected"), DisplayMemberBinding = new System.Windows.Data.Binding("DetectedText"), Width = 90 });
        grid.Columns.Add(new GridViewColumn { Header = loc.GetString("ScanWorkspace.PageOrderColumnConfidence"), DisplayMemberBinding = new System.Windows.Data.Binding("ConfidenceText"), Width = 80 });
        grid.Columns.Add(new GridViewColumn { Header = loc.GetString("ScanWorkspace.PageOrderColumnChange"), DisplayMemberBinding = new System.Windows.Data.Binding("ChangeText"), Width = 100 });
        grid.Columns.Add(new GridViewColumn { Header = loc.GetString("ScanWorkspace.PageOrderColumnDocument"), DisplayMemberBinding = new System.Windows.Data.Binding("DocumentLabel"), Width = 150 });

        var onlyMovedCheck = new CheckBox
        {
            Content = loc.GetString("ScanWorkspace.PageOrderOnlyMoved"),
            Margin = new Thickness(0, 0, 0, 4)
        };

        // Wrapping PageOrderPreviewItems in a ListCollectionView lets the "only moved" filter hide
        // rows in this dialog without touching the view model's collection.
        var previewView = new System.Windows.Data.ListCollectionView(viewModel.PageOrderPreviewItems);
        // The filter reads the checkbox each time it is evaluated, so checking the box does not
        // re-filter by itself. The Checked and Unchecked handlers below call Refresh to re-run it.
        previewView.Filter = o =>
        {
            if (onlyMovedCheck.IsChecked == true)
            {
                // While the box is checked, only PageOrderPreviewItem rows with IsMoved set stay
                // visible. Any other object in the collection is hidden.
                return o is PageOrderPreviewItem item && item.IsMoved;
            }
            return true;
        };
        onlyMovedCheck.Checked += (_, _) => previewView.Refresh();
        onlyMovedCheck.Unchecked += (_, _) => previewView.Refresh();

        var hintText = new TextBlock
        {
            Text = loc.GetString("ScanWorkspace.PageOrderHint"),
            FontSize = 11.5,
            Foreground = (System.Windows.Media.Brush)FindResource("TextFillColorSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };

        ListView listView = new ListView
        {
            ItemsSource = previewView,
            View = grid,
            Height = 340,
            MinWidth = 820
        };

        // Each row's tooltip binds to the item's Evidence property through the item container
        // style.
        Style itemStyle = new Style(typeof(System.Windows.Controls.ListViewItem));
        itemStyle.Setters.Add(new Setter(ToolTipProperty, new System.Windows.Data.Binding("Evidence")));
        listView.ItemContainerStyle = itemStyle;

        // The warning text and its visibility are copied once when the dialog is built, not bound,
        // so they do not change while the dialog is open. When HasPageOrderWarnings is false the
        // label is collapsed and takes no space.
        var warningsLabel = new TextBlock
        {
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5,
            Foreground = (System.Windows.Media.Brush)FindResource("SystemFillColorCautionBrush"),
            Text = viewModel.PageOrderPreviewWarningsText,
            Visibility = viewModel.HasPageOrderWarnings ? Visibility.Visible : Visibility.Collapsed
        };

        // The summary is a one-time copy of PageOrderPreviewSummary, like the warnings label.
        var summaryText = new TextBlock
        {
            Text = viewModel.PageOrderPreviewSummary,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        };

        var panel = new StackPanel();
        panel.Children.Add(summaryText);
        panel.Children.Add(onlyMovedCheck);
        panel.Children.Add(hintText);
        panel.Children.Add(listView);
        panel.Children.Add(warningsLabel);

        // Apply is enabled and made the default button only when CanApplyPageOrder is true.
        // Otherwise Enter lands on Cancel, which leads to the cancel command.
        var dialog = new Wpf.Ui.Controls.ContentDialog
        {
            Title = loc.GetString("ScanWorkspace.PageOrderDialogTitle"),
            Content = panel,
            PrimaryButtonText = loc.GetString("ScanWorkspace.PageOrderApply"),
            CloseButtonText = loc.GetString("ScanWorkspace.PageOrderCancel"),
            IsPrimaryButtonEnabled = viewModel.CanApplyPageOrder,
            DefaultButton = viewModel.CanApplyPageOrder
                ? Wpf.Ui.Controls.ContentDialogButton.Primary
                : Wpf.Ui.Controls.ContentDialogButton.Close
        };

        Wpf.Ui.Controls.ContentDialogResult result;
        try
        {
            result = await _contentDialogService.ShowAsync(dialog, System.Threading.CancellationToken.None);
        }
        catch (Exception)
        {
            viewModel.CancelPageOrderPreviewCommand.Execute(null);
            return;
        }
        // Every result other than Primary, including closing the dialog without a button, is
        // treated as a cancel.
        if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
        {
            await viewModel.ApplyDetectedPageOrderCommand.ExecuteAsync(null);
        }
        else
        {
            viewModel.CancelPageOrderPreviewCommand.Execute(null);
        }
    }

    /// <summary>
    /// Edits the page-order detection settings. The four ratios are stored as fractions but shown
    /// as percentages: a header ratio of 0.12 appears as 12, and a saved 12 becomes 0.12 again.
    /// Nothing is written unless the dialog closes with Save.
    /// </summary>
    private async void ViewModel_RequestShowPageOrderSettings(object? sender, EventArgs e)
    {
        if (DataContext is not ScanWorkspaceViewModel viewModel)
        {
            return;
        }

        var loc = LocalizationService.Instance;
        var panel = new StackPanel { Width = 380 };

        // The numbers passed after each current value (5 and 30, 10 and 100, 30 and 100) differ
        // per field and are handed unchanged to AddLabeledNumberBox.
        var headerBox = AddLabeledNumberBox(panel, loc.GetString("ScanWorkspace.PageOrderHeaderRatio"), viewModel.PageOrderHeaderRatio * 100, 5, 30);
        var footerBox = AddLabeledNumberBox(panel, loc.GetString("ScanWorkspace.PageOrderFooterRatio"), viewModel.PageOrderFooterRatio * 100, 5, 30);
        var minRatioBox = AddLabeledNumberBox(panel, loc.GetString("ScanWorkspace.PageOrderMinDetectedRatio"), viewModel.PageOrderMinDetectedRatio * 100, 10, 100);
        var minConfidenceBox = AddLabeledNumberBox(panel, loc.GetString("ScanWorkspace.PageOrderMinConfidence"), viewModel.PageOrderMinConfidence * 100, 30, 100);

        var isolatedCheck = new CheckBox
        {
            Content = loc.GetString("ScanWorkspace.PageOrderRequireIsolated"),
            IsChecked = viewModel.PageOrderRequireIsolated,
            Margin = new Thickness(0, 12, 0, 0)
        };
        panel.Children.Add(isolatedCheck);

        var dialog = new Wpf.Ui.Controls.ContentDialog
        {
            Title = loc.GetString("ScanWorkspace.PageOrderSettingsTitle"),
            Content = panel,
            PrimaryButtonText = loc.GetString("Common.Save"),
            CloseButtonText = loc.GetString("Common.Cancel"),
            DefaultButton = Wpf.Ui.Controls.ContentDialogButton.Primary
        };

        Wpf.Ui.Controls.ContentDialogResult result;
        try
        {
            result = await _contentDialogService.ShowAsync(dialog, System.Threading.CancellationToken.None);
        }
        catch (Exception)
        {
            // If the dialog cannot be shown, the settings stay exactly as they were and nothing is
            // saved.
            return;
        }
        if (result != Wpf.Ui.Controls.ContentDialogResult.Primary)
        {
            return;
        }

        // An empty box, or a value of zero or below, keeps the current setting. For example, a
        // blank header box with a current ratio of 0.08 gives 0.08 * 100 = 8, then 8 / 100 = 0.08,
        // while a typed 15 gives 0.15. All five properties are assigned before
        // SavePageOrderSettingsCommand runs, so the save sees the new values.
        viewModel.PageOrderHeaderRatio = (headerBox.Value is double header && header > 0 ? header : viewModel.PageOrderHeaderRatio * 100) / 100.0;
        viewModel.PageOrderFooterRatio = (footerBox.Value is double footer && footer > 0 ? footer : viewModel.PageOrderFooterRatio * 100) / 100.0;
        viewModel.PageOrderMinDetectedRatio = (minRatioBox.Value is double minRatio && minRatio > 0 ? minRatio : viewModel.PageOrderMinDetectedRatio * 100) / 100.0;
        viewModel.PageOrderMinConfidence = (minConfidenceBox.Value is double minConfidence && minConfidence > 0 ? minConfidence : viewModel.PageOrderMinConfidence * 100) / 100.0;
        viewModel.PageOrderRequireIsolated = isolatedCheck.IsChecked == true;
        await viewModel.SavePageOrderSettingsCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Shows the scan statistics in a dialog with only a Close button. The result is ignored, so
    /// the view model is never changed.
    /// </summary>
    private void ViewModel_RequestShowScanStatisticsDetails(object? sender, EventArgs e)
    {
        SafeDialogAsync(LocalizationService.Instance["ScanStats.DetailTitle"], async () =>
        {
            if (DataContext is not ScanWorkspaceViewModel viewModel)
            {
                return;
            }
            var dialog = new Wpf.Ui.Controls.ContentDialog
            {
                Title = LocalizationService.Instance["ScanStats.DetailTitle"],
                Content = new ScanStatisticsDetailDialog(viewModel.ScanStatistics),
                CloseButtonText = LocalizationService.Instance["ScanStats.Close"],
                DefaultButton = Wpf.Ui.Controls.ContentDialogButton.Close
            };
            await _contentDialogService.ShowAsync(dialog, System.Threading.CancellationToken.None);
        });
    }

    /// <summary>
    /// Works out which pages to export, unless a context command already prepared them, and shows
    /// the export configuration dialog. Publish then runs ExecuteExportCommand.
    /// </summary>
    private void ViewModel_RequestShowExportDialog(object? sender, EventArgs e)
    {
        SafeDialogAsync(LocalizationService.Instance["swcs.S007"], async () =>
        {
            if (DataContext is not ScanWorkspaceViewModel viewModel)
            {
                return;
            }

            // A context command that already called PrepareExport sets this flag. It is reset here
            // so the prepared selection is used only once, and the tree and checkbox scope logic
            // below is skipped for this opening.
            if (viewModel.IsExportPreparedByContextCommand)
            {
                viewModel.IsExportPreparedByContextCommand = false;
            }
            else
            {
                // Determine export scope
                var selectedPages = viewModel.Pages
                    .Where(p => p.IsSelectedForProcessing && !p.IsDeleted)
                    .Select(p => p.Page).ToList();

                List<Domain.Entities.Page> pagesToExport = [];
                DocumentNode? activeDoc = null;
                // Scope starts as AllPages with an empty page list and no active document.
                // Selecting nothing in the tree, with no checked pages, passes those defaults to
                // PrepareExport.
                var scope = ExportScope.AllPages;

                // A selected page becomes the only page to export unless it is deleted. Its
                // containing document, found by matching page Id, still becomes activeDoc even
                // when the page is deleted, and is null if no document holds it.
                if (DocumentsTreeView.SelectedItem is PageViewModel pageVm)
                {
                    if (!pageVm.IsDeleted)
                    {
                        pagesToExport.Add(pageVm.Page);
                    }
                    activeDoc = viewModel.Documents.FirstOrDefault(d => d.Pages.Any(p => p.Id == pageVm.Id));
                }
                else if (DocumentsTreeView.SelectedItem is DocumentNode docNode)
                {
                    // A selected document contributes its non-deleted pages. For example, three
                    // pages with one deleted gives two pages.
                    pagesToExport.AddRange(
                        docNode.Pages.Where(p => !p.IsDeleted).Select(p => p.Page));
                    activeDoc = docNode;
                    // The scope becomes CurrentDocument only when there is more than one document.
                    // With a single document it stays AllPages, even though pagesToExport holds
                    // that document's pages.
                    if (viewModel.Documents.Count > 1)
                    {
                        scope = ExportScope.CurrentDocument;
                    }
                }

                // Checked pages (selected for processing and not deleted) override the tree
                // selection and set the scope to SelectedPages. activeDoc still comes from the
                // tree selection.
                if (selectedPages.Count > 0)
                {
                    pagesToExport = selectedPages;
                    scope = ExportScope.SelectedPages;
                }
                viewModel.PrepareExport(pagesToExport, activeDoc, scope);
            }

            var exportDialog = new ExportConfigDialog(viewModel);
            var dialog = new Wpf.Ui.Controls.ContentDialog
            {
                Title = LocalizationService.Instance.GetString("ExportConfig.Title"),
                Content = exportDialog,
                PrimaryButtonText = LocalizationService.Instance.GetString("ExportConfig.Publish"),
                CloseButtonText = LocalizationService.Instance.GetString("Common.Cancel"),
                DefaultButton = Wpf.Ui.Controls.ContentDialogButton.Primary
            };

            var result = await _contentDialogService.ShowAsync(dialog, CancellationToken.None);

            if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
            {
                // With no custom export directory, the folder browser opens before exporting. The
                // export command runs afterwards whatever the browse outcome.
                if (string.IsNullOrWhiteSpace(viewModel.CustomExportDirectory))
                {
                    viewModel.BrowseExportFolder();
                }

                await viewModel.ExecuteExportCommand.ExecuteAsync(null);
            }
        });
    }

    /// <summary>
    /// Quick rename of a document.
    /// </summary>
    private void ViewModel_RequestShowRenameDocumentDialog(object? sender, DocumentNode node)
    {
        // Builds a rename dialog prefilled with the current title. The dialog's hint line shows
        // the document code and page count.
        SafeDialogAsync(LocalizationService.Instance["swcs.S014"], async () =>
        {
            if (DataContext is not ScanWorkspaceViewModel viewModel)
            {
                return;
            }

            var panel = new System.Windows.Controls.StackPanel
            {
                MinWidth = 440,
                Margin = new Thickness(0, 4, 0, 4)
            };

            var hint = new System.Windows.Controls.TextBlock
            {
                Text = $"{node.Document.Code} · {node.PageCountDisplay}",
                FontSize = 12.0,
                Foreground = (System.Windows.Media.Brush)FindResource("TextFillColorSecondaryBrush"),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var ruleHint = new System.Windows.Controls.TextBlock
            {
                Text = Loc("ExportConfig.DocumentNamingRuleLabel"),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("TextFillColorPrimaryBrush"),
                Margin = new Thickness(0, 0, 0, 6)
            };

            var textBox = new Wpf.Ui.Controls.TextBox
            {
                Text = node.Document.Title,
                PlaceholderText = Loc("ScanWorkspace.RenameDocumentPlaceholder"),
                FontSize = 14.0,
                MinHeight = 38,
                Padding = new Thickness(10, 7, 10, 7),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
            };

            // Auto-focus and select all text for fast keyboard editing.
            textBox.Loaded += (_, _) =>
            {
                // Focusing is deferred to Input priority so it runs after the dialog finishes
                // loading. Both logical and keyboard focus are set before selecting all text, so
                // typing replaces the old title.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    textBox.Focus();
                    System.Windows.Input.Keyboard.Focus(textBox);
                    textBox.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            };

            panel.Children.Add(hint);
            panel.Children.Add(ruleHint);
            panel.Children.Add(textBox);

            var dialog = new Wpf.Ui.Controls.ContentDialog
            {
                Title = Loc("ScanWorkspace.RenameDocumentTitle"),
                Content = panel,
                PrimaryButtonText = Loc("Common.Save"),
                CloseButtonText = Loc("Common.Cancel"),
                DefaultButton = Wpf.Ui.Controls.ContentDialogButton.Primary
            };

            var result = await _contentDialogService.ShowAsync(dialog, System.Threading.CancellationToken.None);
            if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
            {
                // The name is trimmed, and an empty or whitespace-only entry leaves the title
                // unchanged. A name equal to the old title is still sent to
                // UpdateDocumentTitleAsync.
                var newName = textBox.Text?.Trim() ?? string.Empty;
                if (!string.IsNullOrEmpty(newName))
                {
                    await viewModel.UpdateDocumentTitleAsync(node.Document.Id, newName);
                }
            }
        });
    }

    /// <summary>
    /// Keyboard shortcuts for quick create dialog: Escape = cancel, Enter = confirm.
    /// </summary>
    private void QuickCreateDialog_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Keys are ignored unless the quick-create panel is open, so Escape and Enter behave
        // normally elsewhere.
        if (DataContext is not ScanWorkspaceViewModel vm || !vm.IsQuickCreateOpen)
        {
            return;
        }

        if (e.Key == System.Windows.Input.Key.Escape)
        {
            vm.CancelQuickCreateCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Enter is marked handled even when confirm cannot execute, so the key does not reach
            // other controls while the panel is open.
            if (vm.ConfirmQuickCreateCommand.CanExecute(null))
            {
                vm.ConfirmQuickCreateCommand.Execute(null);
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// Auto-focus and select text when the quick create panel becomes visible.
    /// </summary>
    private void QuickCreateDialog_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only the change to visible matters. Hiding the panel does nothing.
        if (e.NewValue is not bool isVisible || !isVisible)
        {
            return;
        }

        // Deferred to Input priority so the panel's text box has been laid out before
        // FocusQuickCreateTextBox runs.
        Dispatcher.BeginInvoke(new Action(FocusQuickCreateTextBox), DispatcherPriority.Input);
    }

    /// <summary>
    /// Asks before deleting a document. The message is formatted with the title and
    /// node.Pages.Count, which counts every page in the node.
    /// </summary>
    private void ViewModel_RequestConfirmDeleteDocument(object? sender, DocumentNode node)
    {
        SafeDialogAsync(LocalizationService.Instance["swcs.S010"], async () =>
        {
            if (DataContext is not ScanWorkspaceViewModel viewModel)
            {
                return;
            }

            // Close is the default button, so pressing Enter cancels rather than deletes.
            var dialog = new Wpf.Ui.Controls.ContentDialog
            {
                Title = Loc("ScanWorkspace.ConfirmDeleteDocumentTitle"),
                Content = string.Format(Loc("ScanWorkspace.ConfirmDeleteDocumentMessage"),
                    node.Document.Title, node.Pages.Count),
                PrimaryButtonText = Loc("Common.Delete"),
                CloseButtonText = Loc("Common.Cancel"),
                DefaultButton = Wpf.Ui.Controls.ContentDialogButton.Close
            };

            var result = await _contentDialogService.ShowAsync(dialog, System.Threading.CancellationToken.None);
            if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
            {
                await viewModel.PerformDeleteDocumentAsync(node);
            }
        });
    }

    /// <summary>
    /// Right-clicking a tree item selects and focuses it first, so the item under the pointer
    /// becomes the current selection before any context menu opens.
    /// </summary>
    private void TreeViewItem_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is TreeViewItem item)
        {
            item.IsSelected = true;
            item.Focus();
        }
    }

    private void PageCheckBox_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.CheckBox checkBox)
        {
            // Clicking a page checkbox also selects and focuses its enclosing TreeViewItem, when
            // one is found. The view model then recomputes the selected-processing state.
            var parentItem = FindAncestor<TreeViewItem>(checkBox);
            if (parentItem != null)
            {
                parentItem.IsSelected = true;
                parentItem.Focus();
            }

            if (DataContext is ScanWorkspaceViewModel vm)
            {
                vm.UpdateSelectedProcessingPagesState();
            }
        }
    }

    /// <summary>
    /// Opens the button's ContextMenu directly below it. The menu lives in its own popup tree and
    /// does not inherit the button's DataContext, so it is copied before opening to let menu
    /// bindings reach the same view model.
    /// </summary>
    private void AddDocumentOrPageMenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.ContextMenu != null)
        {
            fe.ContextMenu.PlacementTarget = fe;
            fe.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            fe.ContextMenu.DataContext = fe.DataContext; // Inherit the DataContext from the button
            fe.ContextMenu.IsOpen = true;
        }
    }

    /// <summary>
    /// Same opening logic as the add-document menu button, applied to the view-mode menu.
    /// </summary>
    private void ViewModeMenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.ContextMenu != null)
        {
            fe.ContextMenu.PlacementTarget = fe;
            fe.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            fe.ContextMenu.DataContext = fe.DataContext;
            fe.ContextMenu.IsOpen = true;
        }
    }

    /// <summary>
    /// Tag is expected to hold the ToggleButton that controls the flyout, and unchecking it ends
    /// its open state. Any other Tag value does nothing.
    /// </summary>
    private void CloseFlyout_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is System.Windows.Controls.Primitives.ToggleButton toggle)
        {
            toggle.IsChecked = false;
        }
    }
}
