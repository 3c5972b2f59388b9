// Stands in for the WPF-UI library (Wpf.Ui): ContentDialog, shown as a plain WPF overlay inside its ContentDialogHost.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public class ContentDialogHost : ContentControl
{
}

public class ContentDialog : ContentControl
{
    public object? Title { get; set; }

    public string PrimaryButtonText { get; set; } = string.Empty;

    public string SecondaryButtonText { get; set; } = string.Empty;

    public string CloseButtonText { get; set; } = "Close";

    public ContentDialogButton DefaultButton { get; set; }

    public bool IsPrimaryButtonEnabled { get; set; } = true;

    internal async Task<ContentDialogResult> ShowAsync(ContentDialogHost host, CancellationToken cancellationToken)
    {
        var result = new TaskCompletionSource<ContentDialogResult>();
        var buttons = new System.Windows.Controls.StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        void AddButton(string text, ContentDialogResult value, bool isDefault, bool isEnabled)
        {
            if (string.IsNullOrEmpty(text))
                return;
            var button = new System.Windows.Controls.Button { Content = text, IsDefault = isDefault, IsEnabled = isEnabled, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
            button.Click += (_, _) => result.TrySetResult(value);
            buttons.Children.Add(button);
        }
        AddButton(PrimaryButtonText, ContentDialogResult.Primary, DefaultButton == ContentDialogButton.Primary, IsPrimaryButtonEnabled);
        AddButton(SecondaryButtonText, ContentDialogResult.Secondary, false, true);
        AddButton(CloseButtonText, ContentDialogResult.None, DefaultButton == ContentDialogButton.Close, true);

        var panel = new DockPanel { Margin = new Thickness(24), MinWidth = 320 };
        var title = new ContentControl { Content = Title, FontSize = 18, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        buttons.Margin = new Thickness(0, 16, 0, 0);
        panel.Children.Add(title);
        panel.Children.Add(buttons);
        panel.Children.Add(this);
        host.Content = new Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)),
            Children = { new Border { Background = SystemColors.WindowBrush, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = panel } }
        };

        using var registration = cancellationToken.Register(() => result.TrySetCanceled(cancellationToken));
        try
        {
            return await result.Task;
        }
        finally
        {
            panel.Children.Clear();
            host.Content = null;
        }
    }
}
