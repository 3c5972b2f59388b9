// Stands in for the WPF-UI library (Wpf.Ui): its simple controls, as the plain WPF controls they extend.
using System.Globalization;

namespace Wpf.Ui.Controls;

public class FluentWindow : System.Windows.Window
{
    /// <summary>
    /// Both are plain properties with no effect here, whereas in WPF-UI they extend content under
    /// the title bar and apply the backdrop.
    /// </summary>
    public bool ExtendsContentIntoTitleBar { get; set; }

    public WindowBackdropType WindowBackdropType { get; set; }
}

public class TitleBar : System.Windows.Controls.Label
{
    public string? Title
    {
        get => Content as string;
        set => Content = value;
    }
}

public class Button : System.Windows.Controls.Button
{
}

public class StackPanel : System.Windows.Controls.StackPanel
{
}

public class TextBox : System.Windows.Controls.TextBox
{
    public string? PlaceholderText { get; set; }
}

public class NumberBox : TextBox
{
    public double? Value
    {
        get => double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) ? Math.Clamp(value, Minimum, Maximum) : null;
        set => Text = value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
    }

    public double Minimum { get; set; } = double.MinValue;

    public double Maximum { get; set; } = double.MaxValue;

    public double SmallChange { get; set; } = 1;
}

public class SymbolIcon : System.Windows.FrameworkElement
{
    public SymbolRegular Symbol { get; set; }
}
