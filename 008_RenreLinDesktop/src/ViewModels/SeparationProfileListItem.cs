/*
 * Wraps a SeparationProfile for display in a list and derives its summary, scope, badge and
 * warning texts from the profile's flags and settings each time a property is read. Nothing is
 * cached. After the wrapped profile is changed, Refresh must be called so that bound views read
 * the derived values again. The warning check tests the same separator flags as the sources
 * summary, so a profile that gets the empty-summary fallback also gets the no-processor warning.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using Wpf.Ui.Controls;

namespace RenreLin.ViewModels;

public class SeparationProfileListItem : ObservableObject
{
    public SeparationProfile Profile { get; }

    public SeparationProfileListItem(SeparationProfile profile)
    {
        Profile = profile;
    }

    public Guid Id => Profile.Id;
    public string Name => Profile.Name;
    public int ProfileVersion => Profile.ProfileVersion;

    /// <summary>
    /// Joins the enabled sources in a fixed order with " · ". For example, QR on plus blank page on
    /// with a consecutive count of 3 gives "QR · &lt;blank-page text&gt; · &lt;count text&gt;". The
    /// two barcode flags produce one "Barcode" entry between them, and with no source enabled a
    /// localized fallback replaces the empty result.
    /// </summary>
    public string SourcesSummary
    {
        get
        {
            var parts = new List<string>();
            if (Profile.EnableQrSeparator)
            {
                parts.Add("QR");
            }

            if (Profile.EnablePatchCodeSeparator)
            {
                parts.Add("Patch");
            }

            if (Profile.EnableBarcodeSeparator || Profile.EnableStructuredBarcodeSeparator)
            {
                parts.Add("Barcode");
            }

            if (Profile.EnableTextSeparator)
            {
                parts.Add(LocalizationService.Instance["SepD.S006"]);
            }

            if (Profile.BlankPageAsSeparator)
            {
                parts.Add(LocalizationService.Instance["SepD.S015"]);
            }

            // The consecutive-count part appears only when blank-page separation is on and the
            // count is above one, so a count of 1 adds nothing.
            if (Profile.BlankPageAsSeparator && Profile.BlankPageConsecutiveCount > 1)
            {
                parts.Add(LocalizationService.Instance.Format("sepdI.T001", Profile.BlankPageConsecutiveCount));
            }

            if (Profile.FixedPageCount > 0)
            {
                parts.Add($"{Profile.FixedPageCount} trang");
            }

            return parts.Count == 0 ? LocalizationService.Instance["SepD.S004"] : string.Join(" · ", parts);
        }
    }

    public string ScopeText
        => Profile.ProjectId.HasValue
            ? LocalizationService.Instance.Format("sepdI.T002", Profile.ProfileVersion)
            : LocalizationService.Instance["SepD.S013"];

    /// <summary>
    /// IsDefault takes priority over IsActive here and in the two badge properties below, which
    /// share the same three-way branching.
    /// </summary>
    public string BadgeText => Profile.IsDefault ? LocalizationService.Instance["SepD.S007"] : $"v{Profile.ProfileVersion}";

    public string BadgeColor => Profile.IsDefault
        ? "#16A34A"
        : (Profile.IsActive ? "#6B7280" : "#DC2626");

    public ControlAppearance BadgeAppearance => Profile.IsDefault
        ? ControlAppearance.Success
        : (Profile.IsActive ? ControlAppearance.Secondary : ControlAppearance.Danger);

    public string StatusText => Profile.IsActive ? LocalizationService.Instance["SepD.S017"] : LocalizationService.Instance["SepD.S018"];

    /// <summary>
    /// Collects every configuration issue found and joins them with a bullet separator. It returns
    /// null rather than an empty string when there are none, and HasWarning relies on that.
    /// </summary>
    public string WarningText
    {
        get
        {
            var issues = new List<string>();

            var noProcessor = !Profile.EnableQrSeparator
                              && !Profile.EnablePatchCodeSeparator
                              && !Profile.EnableBarcodeSeparator
                              && !Profile.EnableStructuredBarcodeSeparator
                              && !Profile.EnableTextSeparator
                              && !Profile.BlankPageAsSeparator
                              && Profile.FixedPageCount <= 0;
            if (noProcessor)
            {
                issues.Add(LocalizationService.Instance["SepD.S003"]);
            }

            // Only the plain barcode flag is checked here. The profile is flagged when it has
            // neither a pattern nor structured rules JSON.
            var hasBarcodeOnly = Profile.EnableBarcodeSeparator
                                 && string.IsNullOrWhiteSpace(Profile.BarcodeSeparatorPattern)
                                 && string.IsNullOrWhiteSpace(Profile.StructuredBarcodeRulesJson);
            if (hasBarcodeOnly)
            {
                issues.Add(LocalizationService.Instance["SepD.S001"]);
            }

            if (Profile.EnableTextSeparator && string.IsNullOrWhiteSpace(Profile.TextBreakRulesJson))
            {
                issues.Add(LocalizationService.Instance["SepD.S002"]);
            }

            // A threshold below 90 is reported with its value formatted into the message, and 90
            // or above passes.
            if (Profile.BlankPageAsSeparator && Profile.BlankPageThreshold < 90)
            {
                issues.Add(LocalizationService.Instance.Format("sepdI.T003", Profile.BlankPageThreshold));
            }

            if (Profile.BlankPageAsSeparator && Profile.BlankPageConsecutiveCount < 1)
            {
                issues.Add(LocalizationService.Instance["SepD.S012"]);
            }

            if (Profile.EnableQrSeparator && string.IsNullOrWhiteSpace(Profile.SeparatorHmacKey))
            {
                issues.Add(LocalizationService.Instance["SepD.S009"]);
            }

            // Only an exact zero is reported here.
            if (Profile.MaxPagesPerDocument == 0)
            {
                issues.Add(LocalizationService.Instance["SepD.S005"]);
            }

            return issues.Count == 0 ? null : string.Join("  •  ", issues);
        }
    }

    public bool HasWarning => WarningText is not null;

    /// <summary>
    /// Raises notifications for every computed display property, because each reads through Profile
    /// and bound views would otherwise show stale values.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(SourcesSummary));
        OnPropertyChanged(nameof(ScopeText));
        OnPropertyChanged(nameof(BadgeText));
        OnPropertyChanged(nameof(BadgeColor));
        OnPropertyChanged(nameof(BadgeAppearance));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(WarningText));
        OnPropertyChanged(nameof(HasWarning));
    }
}
