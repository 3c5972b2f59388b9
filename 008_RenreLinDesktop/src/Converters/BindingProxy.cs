using System.Windows;

namespace RenreLin.Converters;

/// <summary>
/// Lớp hỗ trợ Binding từ context của Command xuống ItemTemplate bên trong DataGridColumn.
/// </summary>
public class BindingProxy : Freezable
{
    /// <summary>
    /// A Freezable held in resources inherits the DataContext, which lets bindings outside the
    /// visual tree reach it.
    /// </summary>
    protected override Freezable CreateInstanceCore()
    {
        return new BindingProxy();
    }

    public object? Data
    {
        get { return (object?)GetValue(DataProperty); }
        set { SetValue(DataProperty, value); }
    }

    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));
}
