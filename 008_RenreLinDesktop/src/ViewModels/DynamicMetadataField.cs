/*
 * Holds one field definition and its string value for data binding; checkbox state is stored as
 * "true"/"false" text in that value, and select choices come from the definition's option string.
 * Setting a new value notifies both views, clears a shown error once non-blank text arrives, then
 * fires ValueChanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Domain.Entities;

namespace RenreLin.ViewModels;

/// <summary>
/// Represents a single metadata field bound dynamically from MetadataFieldDefinition.
/// </summary>
public partial class DynamicMetadataField : ObservableObject
{
    public MetadataFieldDefinition Definition { get; }

    private string? _value;
    public string? Value
    {
        get => _value;
        set
        {
            // SetProperty returns false for an equal value, so repeated assignments raise nothing.
            if (SetProperty(ref _value, value))
            {
                OnPropertyChanged(nameof(IsChecked));
                
                // Clear error indicator as soon as user types or changes value
                if (HasError && !string.IsNullOrWhiteSpace(value))
                {
                    HasError = false;
                    ErrorMessage = null;
                }
                
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public bool IsChecked
    {
        // Only exact lowercase "true" counts as checked; null or "True" reads unchecked.
        get => _value == "true";
        set => Value = value ? "true" : "false";
    }

    // Options parsed from SelectOptions
    public List<string> Options
    {
        get
        {
            if (string.IsNullOrEmpty(Definition.SelectOptions))
                return new List<string>();
            // Rebuilt on each read; "A; B,,C" yields A, B, C.
            return Definition.SelectOptions.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                           .Select(s => s.Trim())
                                           .ToList();
        }
    }

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private int _displayIndex;

    [ObservableProperty]
    private bool _hasVisualBox;

    public event EventHandler? ValueChanged;

    public DynamicMetadataField(MetadataFieldDefinition definition, string? initialValue)
    {
        Definition = definition;
        // Sets the backing field directly, so construction raises no notifications or
        // ValueChanged.
        _value = initialValue;
    }
}
