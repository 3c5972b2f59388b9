/*
 * Code-behind for a WPF page listing projects and their batches, turning mouse, wheel, scroll and
 * key input into commands on the ProjectListViewModel it gets as DataContext. Wheel input on
 * either list becomes an eased animation of an attached property whose callback moves the
 * ScrollViewer. Two dictionaries keyed by ScrollViewer hold the pending target and the latest
 * animation's token, so fast wheel notches add up. Scrolling near the bottom asks for the next
 * page. Enter commits the focused binding and then saves the open dialog, Escape closes it, and
 * other shortcuts work only while no dialog is open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RenreLin.Domain.Entities;
using RenreLin.ViewModels;
using Page = System.Windows.Controls.Page;

namespace RenreLin.Views.Pages;

public partial class ProjectListPage : Page
{
    /// <summary>
    /// ScrollViewer.VerticalOffset is read-only and cannot be animated directly, so this attached
    /// double is animated instead and each new value is forwarded by the change callback.
    /// </summary>
    public static readonly DependencyProperty AnimatedVerticalOffsetProperty =
        DependencyProperty.RegisterAttached("AnimatedVerticalOffset", typeof(double), typeof(ProjectListPage),
            new PropertyMetadata(0.0, OnAnimatedVerticalOffsetChanged));
    
    /// <summary>
    /// Ignores any target that is not a ScrollViewer, so setting the property elsewhere has no
    /// effect.
    /// </summary>
    private static void OnAnimatedVerticalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ScrollViewer scrollViewer)
        {
            scrollViewer.ScrollToVerticalOffset((double)e.NewValue);
        }
    }
    /// <summary>
    /// Per ScrollViewer, the offset the running animation is heading to; the next wheel notch
    /// starts from here rather than from the mid-animation position, so quick notches accumulate.
    /// </summary>
    private readonly Dictionary<ScrollViewer, double> _targetOffsets = new();
    /// <summary>
    /// Token of the most recent animation per ScrollViewer; only the animation whose token still
    /// matches may clear the shared state when it completes.
    /// </summary>
    private readonly Dictionary<ScrollViewer, Guid> _activeScrollTokens = new();

    public ProjectListPage(ProjectListViewModel viewModel)
    {
        // The view model is assigned before the XAML is built, so bindings resolve against it from
        // the start.
        DataContext = viewModel;
        InitializeComponent();

        // Runs on every Loaded event, so the project list is reloaded each time the page is loaded
        // into the tree.
        Loaded += async (_, _) => await viewModel.LoadProjectsCommand.ExecuteAsync(null);
        // PreviewKeyDown tunnels, so the page sees Enter and Escape before text boxes and other
        // focused children can consume them.
        PreviewKeyDown += ProjectListPage_PreviewKeyDown;
    }

    private void ProjectItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // 버튼 클릭시 이벤트 트리거 방지
        if (FindVisualParent<ButtonBase>(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }

        // The event is marked handled only when the edit command actually runs.
        if (sender is ContentControl item && item.Content is Project project &&
            DataContext is ProjectListViewModel viewModel &&
            viewModel.OpenEditProjectDialogCommand.CanExecute(project))
        {
            e.Handled = true;
            viewModel.OpenEditProjectDialogCommand.Execute(project);
        }
    }

    /// <summary>
    /// Selects the row under the pointer and mirrors it into SelectedProject, so the clicked
    /// project becomes the selection even if another row was selected.
    /// </summary>
    private void ProjectItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListViewItem item && item.Content is Project project &&
            DataContext is ProjectListViewModel viewModel)
        {
            item.IsSelected = true;
            viewModel.SelectedProject = project;
        }
    }

    /// <summary>
    /// Same as the project handler, for batches and SelectedBatch.
    /// </summary>
    private void BatchItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListViewItem item && item.Content is Batch batch &&
            DataContext is ProjectListViewModel viewModel)
        {
            item.IsSelected = true;
            viewModel.SelectedBatch = batch;
        }
    }

    private void StoragePathChip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ProjectListViewModel viewModel && 
            viewModel.OpenStorageFolderCommand.CanExecute(null))
        {
            viewModel.OpenStorageFolderCommand.Execute(null);
        }
    }

    /// <summary>
    /// Same button guard as the project double-click, but the event is not marked handled here.
    /// </summary>
    private void BatchItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FindVisualParent<ButtonBase>(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }

        if (sender is ContentControl item && item.Content is Batch batch &&
            DataContext is ProjectListViewModel viewModel &&
            viewModel.DoubleClickBatchCommand.CanExecute(batch))
        {
            viewModel.DoubleClickBatchCommand.Execute(batch);
        }
    }

    /// <summary>
    /// Positive step scrolls up because it is subtracted; e.g. target 500, step 240 gives 260, and
    /// a second notch before completion gives 20.
    /// </summary>
    private void AnimateScroll(ScrollViewer scrollViewer, double step, double durationMs = 160)
    {
        // 1단계: 현재 진행 중인 목표 오프셋 가져오기 (없으면 현재 위치)
        double newVerticalOffsetTarget;
        // A stored target more than 1800 units away from the current offset is treated as stale
        // and replaced with the current position, avoiding a long jump.
        if (!_targetOffsets.TryGetValue(scrollViewer, out newVerticalOffsetTarget) ||
            Math.Abs(newVerticalOffsetTarget - scrollViewer.VerticalOffset) > 1800)
        {
            newVerticalOffsetTarget = scrollViewer.VerticalOffset;
        }

        // 2단계: 오프셋 갱신
        newVerticalOffsetTarget = Math.Clamp(newVerticalOffsetTarget - step, 0, scrollViewer.ScrollableHeight);
        // The target is clamped to 0..ScrollableHeight; e.g. target 100 with step 240 gives -140,
        // stored as 0.
        _targetOffsets[scrollViewer] = newVerticalOffsetTarget;

        // 3단계: 새 애니메이션 토큰 생성
        var animationToken   = Guid.NewGuid();
        // Overwrites any earlier token, which marks an animation still running as superseded.
        _activeScrollTokens[scrollViewer] = animationToken;

        // 4단계: Animation 실행 중 AnimatedVerticalOffset을 업데이트한다.
        var animation = new DoubleAnimation(
            fromValue: scrollViewer.VerticalOffset,
            toValue: newVerticalOffsetTarget,
            duration: TimeSpan.FromMilliseconds(durationMs))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        // The animation starts from the current offset and replaces any running one, and its
        // Completed fires later; the token check keeps an older animation from wiping the newer
        // target.
        animation.Completed += (_, _) =>
        {
            if (_activeScrollTokens.TryGetValue(scrollViewer, out var currentToken) && currentToken == animationToken)
            {
                _activeScrollTokens.Remove(scrollViewer);
                _targetOffsets.Remove(scrollViewer);
            }
        };

        // 5단계: 애니메이션이 Property를 소유한 동안 ScrollViewer의 스크롤 위치를 업데이트한다.
        scrollViewer.BeginAnimation(AnimatedVerticalOffsetProperty, animation,
            HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// One standard notch has Delta 120, so each notch moves 240 units; Delta -120 gives -240,
    /// which AnimateScroll turns into scrolling down.
    /// </summary>
    private void ListView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is DependencyObject listView)
        {
            var scrollViewer = FindVisualChild<ScrollViewer>(listView);
            if (scrollViewer is not null && scrollViewer.ScrollableHeight > 0)
            {
                // Handled stops the built-in wheel scroll from also running; when nothing can
                // scroll, the event passes through untouched.
                e.Handled = true;
                const double step = 240.0;
                double scrollAmount = (e.Delta / 120.0) * step;

                this.AnimateScroll(scrollViewer, scrollAmount);
            }
        }
    }

    /// <summary>
    /// Same as the project list handler but with 280 units per notch.
    /// </summary>
    private void BatchListView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is DependencyObject listView)
        {
            var scrollViewer = FindVisualChild<ScrollViewer>(listView);
            if (scrollViewer is not null && scrollViewer.ScrollableHeight > 0)
            {
                e.Handled = true;
                const double step = 280.0;
                double scrollAmount = (e.Delta / 120.0) * step;

                this.AnimateScroll(scrollViewer, scrollAmount);
            }
        }
    }

    /// <summary>
    /// Depth-first, pre-order search that returns the first match, including the start element
    /// itself; null input gives null.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent == null) return null;
        if (parent is T correctlyTyped) return correctlyTyped;

        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            var found = FindVisualChild<T>(child);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Fires only on downward movement within 35 units of the end; e.g. extent 1000, viewport 400,
    /// offset 570 gives 970 ≥ 965, so another page is requested.
    /// </summary>
    private void ProjectListView_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // 스크롤이 하단 부근에 도달했는지 체크
        if (e.VerticalChange > 0 && e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 35)
        {
            if (DataContext is ProjectListViewModel viewModel && 
                viewModel.HasMoreProjects && viewModel.LoadMoreProjectsCommand.CanExecute(null))
            {
                viewModel.LoadMoreProjectsCommand.Execute(null);
            }
        }
    }

    /// <summary>
    /// Same near-bottom rule as the project list, for paging batches.
    /// </summary>
    private void BatchListView_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // 스크롤이 하단 부근에 도달했는지 체크
        if (e.VerticalChange > 0 && e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 35)
        {
            if (DataContext is ProjectListViewModel viewModel && 
                viewModel.HasMoreBatches && viewModel.LoadMoreBatchesCommand.CanExecute(null))
            {
                viewModel.LoadMoreBatchesCommand.Execute(null);
            }
        }
    }

    /// <summary>
    /// The batch dialog is checked before the project dialog, so if both flags are set, Enter and
    /// Escape act on the batch dialog.
    /// </summary>
    private void ProjectListPage_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not ProjectListViewModel viewModel)
            return;

        if (e.Key == Key.Enter)
        {
            if (viewModel.IsBatchDialogOpen)
            {
                // Allow default behavior if Save or Cancel button has TAB/Focus
                if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase)
                    return;

                // A multi-line text box keeps Enter for new lines.
                if (Keyboard.FocusedElement is System.Windows.Controls.TextBox tb && tb.AcceptsReturn)
                    return;

                var v = Keyboard.FocusedElement as System.Windows.DependencyObject;
                // An open ComboBox drop-down, whether focused itself or holding focus inside it,
                // keeps Enter for picking an item.
                if (v != null && (FindVisualParent<System.Windows.Controls.ComboBox>(v) is { IsDropDownOpen: true } || (v as System.Windows.Controls.ComboBox) is { IsDropDownOpen: true }))
                {
                    return;
                }

                // Enter does not move focus, so a binding that updates on lost focus would still
                // hold stale text; pushing it first lets the save see what was typed.
                CommitFocusedElementBinding();

                // Enter is consumed even when the save cannot run, so it does not reach other
                // controls while the dialog is open.
                e.Handled = true;
                if (viewModel.SaveBatchCommand.CanExecute(null))
                {
                    viewModel.SaveBatchCommand.Execute(null);
                }
            }
            else if (viewModel.IsProjectDialogOpen)
            {
                // Applies the same Enter rules as the batch dialog, but to the project dialog and
                // SaveProjectCommand.
                if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase)
                    return;

                if (Keyboard.FocusedElement is System.Windows.Controls.TextBox tb && tb.AcceptsReturn)
                    return;

                var v = Keyboard.FocusedElement as System.Windows.DependencyObject;
                if (v != null && (FindVisualParent<System.Windows.Controls.ComboBox>(v) is { IsDropDownOpen: true } || (v as System.Windows.Controls.ComboBox) is { IsDropDownOpen: true }))
                {
                    return;
                }

                CommitFocusedElementBinding();

                e.Handled = true;
                if (viewModel.SaveProjectCommand.CanExecute(null))
                {
                    viewModel.SaveProjectCommand.Execute(null);
                }
            }
        }
        else if (e.Key == Key.Escape)
        {
            // Escape closes without a CanExecute check unless a drop-down is open, where it only
            // closes the drop-down.
            if (viewModel.IsBatchDialogOpen)
            {
                var v = Keyboard.FocusedElement as System.Windows.DependencyObject;
                if (v != null && (FindVisualParent<System.Windows.Controls.ComboBox>(v) is { IsDropDownOpen: true } || (v as System.Windows.Controls.ComboBox) is { IsDropDownOpen: true }))
                {
                    return;
                }
                e.Handled = true;
                viewModel.CloseBatchDialogCommand.Execute(null);
            }
            else if (viewModel.IsProjectDialogOpen)
            {
                var v = Keyboard.FocusedElement as System.Windows.DependencyObject;
                if (v != null && (FindVisualParent<System.Windows.Controls.ComboBox>(v) is { IsDropDownOpen: true } || (v as System.Windows.Controls.ComboBox) is { IsDropDownOpen: true }))
                {
                    return;
                }
                e.Handled = true;
                viewModel.CloseProjectDialogCommand.Execute(null);
            }
            else if (viewModel.IsDeletedProjectsDialogOpen)
            {
                // The deleted-projects dialog closes on Escape without the drop-down check.
                e.Handled = true;
                viewModel.CloseDeletedProjectsDialogCommand.Execute(null);
            }
        }
        else if (!viewModel.IsProjectDialogOpen && !viewModel.IsBatchDialogOpen && !viewModel.IsDeletedProjectsDialogOpen)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+N does nothing; the return keeps
            // N from reaching the later checks.
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.N)
            {
                if (viewModel.OpenCreateDialogCommand.CanExecute(null))
                {
                    e.Handled = true;
                    viewModel.OpenCreateDialogCommand.Execute(null);
                }
                return;
            }

            if (e.Key == Key.F5)
            {
                if (viewModel.LoadProjectsCommand.CanExecute(null))
                {
                    e.Handled = true;
                    viewModel.LoadProjectsCommand.Execute(null);
                }
                return;
            }

            // Editing controls and anything inside them keep F2 and Delete for their own editing
            // instead of the page shortcuts.
            var focused = Keyboard.FocusedElement;
            bool isTextInput = focused is System.Windows.Controls.TextBox ||
                               focused is System.Windows.Controls.Primitives.TextBoxBase ||
                               focused is System.Windows.Controls.ComboBox ||
                               focused is System.Windows.Controls.DatePicker ||
                               (focused is DependencyObject focusedElement &&
                                (FindVisualParent<System.Windows.Controls.Primitives.TextBoxBase>(focusedElement) != null ||
                                 FindVisualParent<System.Windows.Controls.ComboBox>(focusedElement) != null ||
                                 FindVisualParent<System.Windows.Controls.DatePicker>(focusedElement) != null));

            if (!isTextInput)
            {
                if (e.Key == Key.F2)
                {
                    if (viewModel.SelectedProject is not null && viewModel.OpenEditProjectDialogCommand.CanExecute(viewModel.SelectedProject))
                    {
                        e.Handled = true;
                        viewModel.OpenEditProjectDialogCommand.Execute(viewModel.SelectedProject);
                    }
                }
                else if (e.Key == Key.Delete)
                {
                    // Delete removes a batch only when focus is on the batch list or inside it and
                    // a batch is selected; otherwise it falls back to the selected project.
                    var focusedDo = Keyboard.FocusedElement as DependencyObject;
                    if (focusedDo is not null && BatchesListView is not null &&
                        (focusedDo == BatchesListView || FindVisualParent<ListView>(focusedDo) == BatchesListView) &&
                        viewModel.SelectedBatch is not null)
                    {
                        if (viewModel.DeleteBatchCommand.CanExecute(viewModel.SelectedBatch))
                        {
                            e.Handled = true;
                            viewModel.DeleteBatchCommand.Execute(viewModel.SelectedBatch);
                        }
                    }
                    else
                    {
                        if (viewModel.SelectedProject is not null && viewModel.DeleteProjectCommand.CanExecute(viewModel.SelectedProject))
                        {
                            e.Handled = true;
                            viewModel.DeleteProjectCommand.Execute(viewModel.SelectedProject);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Focusing is posted at Input priority, so it runs after the visibility change has been
    /// handled; SelectAll lets typing replace the current name.
    /// </summary>
    private void ProjectDialog_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ProjectDialogNameTextBox?.Focus();
                if (ProjectDialogNameTextBox is not null)
                {
                    Keyboard.Focus(ProjectDialogNameTextBox);
                    ProjectDialogNameTextBox.SelectAll();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Same deferred focus and select-all as the project dialog, applied to the batch code box.
    /// </summary>
    private void BatchDialog_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                BatchDialogCodeTextBox?.Focus();
                if (BatchDialogCodeTextBox is not null)
                {
                    Keyboard.Focus(BatchDialogCodeTextBox);
                    BatchDialogCodeTextBox.SelectAll();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Walks upward from the start element, which is checked first, using the logical parent when
    /// there is no visual parent; returns null if no ancestor matches.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child is not null)
        {
            if (child is T parent)
                return parent;

            child = VisualTreeHelper.GetParent(child) ?? LogicalTreeHelper.GetParent(child);
        }

        return null;
    }

    /// <summary>
    /// Commits only the focused TextBox's Text binding, or else the SelectedDate binding of a
    /// DatePicker that is focused or contains focus.
    /// </summary>
    private static void CommitFocusedElementBinding()
    {
        if (Keyboard.FocusedElement is DependencyObject focused)
        {
            // 1. TextBox 체크
            if (focused is System.Windows.Controls.TextBox tb &&
                BindingOperations.GetBindingExpression(tb, System.Windows.Controls.TextBox.TextProperty) is { } textBinding)
            {
                textBinding.UpdateSource();
                return;
            }

            // 2. DatePicker 또는 TextBox 상위 체크
            var datePicker = focused as System.Windows.Controls.DatePicker ?? FindVisualParent<System.Windows.Controls.DatePicker>(focused);
            if (datePicker != null)
            {
                // Typed text that parses in the current culture overwrites SelectedDate; text that
                // does not parse leaves the previous date to be pushed.
                if (DateTime.TryParse(datePicker.Text, out var typedDate))
                    datePicker.SelectedDate = typedDate;
                var bindingExpression = BindingOperations.GetBindingExpression(datePicker, System.Windows.Controls.DatePicker.SelectedDateProperty);
                bindingExpression?.UpdateSource();
                return;
            }
        }
    }
}
