/*
 * Holds helpers for the scan workspace page: building a labelled number input, focusing the
 * quick-create text box and centring an element on a Canvas. It also defines an adorner that draws
 * an insertion marker beside a thumbnail, along with the enums naming drag handles and drag modes
 * for cropping, layers and selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RenreLin.ViewModels;
using WpfUiNumberBox = Wpf.Ui.Controls.NumberBox;
using WpfUiTextBox = Wpf.Ui.Controls.TextBox;

namespace RenreLin.Views.Pages;

public partial class ScanWorkspacePage : System.Windows.Controls.Page
{
    /// <summary>
    /// Adds a bold label and then a stretched number box with step 1 to the panel; the box is
    /// returned so the caller can read its Value later.
    /// </summary>
    private static WpfUiNumberBox AddLabeledNumberBox(StackPanel panel, string label, double value, double min, double max)
    {
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 4)
        });

        var numberBox = new WpfUiNumberBox
        {
            Value = value,
            Minimum = min,
            Maximum = max,
            SmallChange = 1,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        panel.Children.Add(numberBox);
        return numberBox;
    }

    private void FocusQuickCreateTextBox()
    {
        // The batch code box is chosen only when the view model says quick create is batch-only; a
        // missing or different DataContext selects the project name box.
        WpfUiTextBox? textBox = (DataContext as ScanWorkspaceViewModel)?.IsQuickCreateBatchOnly ?? false
            ? QuickCreateBatchCodeTextBox
            : QuickCreateProjectNameTextBox;
        textBox?.Focus();
        Keyboard.Focus(textBox);
        if (textBox is null)
        {
            return;
        }

        // Selecting all text lets typing replace the existing value.
        textBox.SelectAll();
    }

    internal static void ShowCenteredAt(FrameworkElement element, double centerX, double centerY)
    {
        element.Visibility = Visibility.Visible;
        // Uses the element's Width and Height, not its measured size, so both must be set; with
        // Width 40 and centerX 100 the left edge goes at 80.
        Canvas.SetLeft(element, centerX - element.Width / 2);
        Canvas.SetTop(element, centerY - element.Height / 2);
    }

    private sealed class ThumbnailInsertionAdorner : Adorner
    {
        private readonly bool _isAfter;
        /// <summary>
        /// Pen and brush are created once, frozen and shared by every instance.
        /// </summary>
        private static readonly Pen IndicatorPen;
        private static readonly Brush IndicatorBrush;

        static ThumbnailInsertionAdorner()
        {
            IndicatorBrush = new SolidColorBrush(Color.FromRgb(0, 120, 215));
            IndicatorBrush.Freeze();
            IndicatorPen = new Pen(IndicatorBrush, 3);
            IndicatorPen.Freeze();
        }

        public ThumbnailInsertionAdorner(UIElement adornedElement, bool isAfter) : base(adornedElement)
        {
            _isAfter = isAfter;
            // Leaving it out of hit testing lets mouse and drag events reach the thumbnails
            // underneath.
            IsHitTestVisible = false;
        }

        public bool IsAfter => _isAfter;

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            var bounds = new Rect(AdornedElement.RenderSize);
            // The marker sits 4 pixels outside the right edge when inserting after and 4 pixels
            // outside the left edge otherwise, and extends 2 pixels past the top and bottom, with
            // a dot of radius 4 at each end.
            double x = _isAfter ? bounds.Right + 4 : bounds.Left - 4;
            drawingContext.DrawLine(IndicatorPen, new Point(x, bounds.Top - 2), new Point(x, bounds.Bottom + 2));
            drawingContext.DrawEllipse(IndicatorBrush, null, new Point(x, bounds.Top - 2), 4, 4);
            drawingContext.DrawEllipse(IndicatorBrush, null, new Point(x, bounds.Bottom + 2), 4, 4);
        }
    }

    /// <summary>
    /// Its numbers differ from SelectorDragMode's for the same handle names, such as Top being 4
    /// here and 7 there, so the two cannot be converted by value.
    /// </summary>
    private enum CropDragHandle
    {
        None = 0,
        Move = 1,
        NewBox = 2,
        TopLeft = 3,
        Top = 4,
        TopRight = 5,
        Left = 6,
        Right = 7,
        BottomLeft = 8,
        Bottom = 9,
        BottomRight = 10,
    }

    private enum LayerDragMode
    {
        None = 0,
        Move = 1,
        Resize = 2,
        Rotate = 3,
    }

    private enum SelectorDragMode
    {
        None = 0,
        NewBox = 1,
        Move = 2,
        TopLeft = 3,
        TopRight = 4,
        BottomLeft = 5,
        BottomRight = 6,
        Top = 7,
        Bottom = 8,
        Left = 9,
        Right = 10,
    }
}
