/*
 * Holds the app-wide UI scale and stores it under the "UiScale" settings key. ScaleChanged lets
 * listeners rescale. InitializeAsync loads the value and then notifies, while LoadAsync alone
 * updates Current without raising the event.
 */
using RenreLin.Domain.Interfaces;
using RenreLin.Application.Services;

namespace RenreLin.Services;

public class UiScaleService
{
    private const string SettingKey = "UiScale";
    private readonly IAppSettingsService _appSettingsService;

    public event EventHandler<AppUiScale>? ScaleChanged;

    public AppUiScale Current { get; private set; } = AppUiScale.Medium;

    public UiScaleService(IAppSettingsService appSettingsService)
    {
        _appSettingsService = appSettingsService;
    }

    public double CurrentFactor => GetFactor(Current);

    /// <summary>
    /// Example: Large gives 1.15, whose compensation factor is about 0.87; Medium and any other
    /// value give 1.0.
    /// </summary>
    public static double GetFactor(AppUiScale scale) => scale switch
    {
        AppUiScale.Small => 0.9,
        AppUiScale.Large => 1.15,
        _ => 1.0
    };

    public static double GetCompensationFactor(AppUiScale scale)
        => 1.0 / GetFactor(scale);

    public async Task<AppUiScale> LoadAsync(CancellationToken ct = default)
    {
        var value = await _appSettingsService.GetValueAsync(SettingKey, ct);
        Current = Parse(value);
        return Current;
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await LoadAsync(ct);
        ScaleChanged?.Invoke(this, Current);
    }

    public async Task SetScaleAsync(AppUiScale scale, CancellationToken ct = default)
    {
        // Current changes before the save is awaited, so if the save throws, Current keeps the new
        // value but the event is not raised.
        Current = scale;
        await _appSettingsService.SetValueAsync(
            SettingKey,
            scale.ToString(),
            "Appearance",
            LocalizationService.Instance["UiScale.Description"],
            ct);

        ScaleChanged?.Invoke(this, scale);
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so null, empty or unrecognised text yields Medium.
    /// </summary>
    public static AppUiScale Parse(string? value) => value switch
    {
        "Small" => AppUiScale.Small,
        "Large" => AppUiScale.Large,
        _ => AppUiScale.Medium
    };
}
