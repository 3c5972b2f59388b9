/*
 * Builds the contents of popup flyouts: buttons wired to click handlers are stacked top to bottom
 * in a new StackPanel, which becomes the popup's only child.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

using RenreLin.Views.Controls;

namespace RenreLin.Views.Pages
{
    public partial class ScanWorkspacePage
    {
        private Wpf.Ui.Controls.Button CreateButton(RoutedEventHandler click)
        {
            var button = new Wpf.Ui.Controls.Button();
            button.Click += click;
            return button;
        }

        private UIElement[] CloseFlyoutButtons(int count)
        {
            // Each call makes fresh buttons, all wired to CloseFlyout_Click; for example, count 3
            // gives three separate buttons, and 0 gives an empty array.
            return Enumerable.Range(0, count)
                .Select(_ => (UIElement)CreateButton(CloseFlyout_Click))
                .ToArray();
        }

        private static void FillFlyout(Popup popup, params UIElement[] items)
        {
            var panel = new StackPanel();
            AddChildren(panel, items);
            // Replaces any earlier child, so each call rebuilds the flyout from scratch.
            popup.Child = panel;
        }

        private static void AddChildren(Panel panel, params UIElement[] children)
        {
            // Children are added in the order given.
            foreach (var child in children)
            {
                panel.Children.Add(child);
            }
        }
    }
}
