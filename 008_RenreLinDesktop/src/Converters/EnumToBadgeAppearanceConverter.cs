/*
 * Turns a bound status value into a Wpf.Ui ControlAppearance for badge-style controls. Convert
 * calls GetAppearance, which tests the value against seven status enums and then against a
 * command-name string. Each test has its own switch, and any member it does not list falls back to
 * Secondary. When the binding target type is string, the member name is returned instead of the
 * enum value. The conversion runs one way only: ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using RenreLin.Domain.Enums;
using Wpf.Ui.Controls;
namespace RenreLin.Converters
{
    /// <summary>
    /// Converts string status names or enum values to Wpf.Ui ControlAppearance.
    /// </summary>
    public class EnumToBadgeAppearanceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Every input yields an appearance: null matches no type pattern and ends at
            // Secondary.
            var appearance = GetAppearance(value);
            // If the binding target type is string (e.g. Path=Appearance on FluentIcon), return string!
            if (targetType == typeof(string))
            {
                // ToString gives the member name, so Caution becomes "Caution".
                return appearance.ToString();
            }
            // For any other target type the boxed ControlAppearance itself is returned.
            return appearance;
        }
        private static ControlAppearance GetAppearance(object value)
        {
            // Type patterns on distinct enum types can never both match, so the order of these
            // checks does not change any result.
            if (value is ProjectStatus ps)
            {
                // Draft and Archived share Secondary, so these two statuses look the same as a
                // badge. Undefined numeric values also land on Secondary.
                return ps switch
                {
                    ProjectStatus.Draft => ControlAppearance.Secondary,
                    ProjectStatus.Active => ControlAppearance.Primary,
                    ProjectStatus.InQc => ControlAppearance.Caution,
                    ProjectStatus.Completed => ControlAppearance.Success,
                    ProjectStatus.Archived => ControlAppearance.Secondary,
                    _ => ControlAppearance.Secondary
                };
            }
            if (value is BatchStatus bs)
            {
                // The ribbon converter groups the same batch states: Scanning, Ocr and Indexing
                // share one look, and Approved, Exported and Synced share another.
                return bs switch
                {
                    BatchStatus.Created => ControlAppearance.Secondary,
                    BatchStatus.Scanning or BatchStatus.Ocr or BatchStatus.Indexing => ControlAppearance.Primary,
                    BatchStatus.Qc => ControlAppearance.Caution,
                    BatchStatus.Approved or BatchStatus.Exported or BatchStatus.Synced => ControlAppearance.Success,
                    _ => ControlAppearance.Secondary
                };
            }
            if (value is CaptureStatus cs)
            {
                // Failed is the only capture status shown as Danger.
                return cs switch
                {
                    CaptureStatus.Importing => ControlAppearance.Secondary,
                    CaptureStatus.Ready => ControlAppearance.Primary,
                    CaptureStatus.Processing => ControlAppearance.Caution,
                    CaptureStatus.Failed => ControlAppearance.Danger,
                    CaptureStatus.Completed => ControlAppearance.Success,
                    _ => ControlAppearance.Secondary
                };
            }
            if (value is ProcessingStatus ps2)
            {
                // Ten members are listed here. Any other ProcessingStatus value falls back to
                // Secondary.
                return ps2 switch
                {
                    ProcessingStatus.NotStarted => ControlAppearance.Secondary,
                    ProcessingStatus.Processing => ControlAppearance.Caution,
                    ProcessingStatus.Completed => ControlAppearance.Primary,
                    ProcessingStatus.Queued => ControlAppearance.Success,
                    ProcessingStatus.OcrProcessing => ControlAppearance.Danger,
                    ProcessingStatus.OcrCompleted => ControlAppearance.Primary,
                    ProcessingStatus.OcrFailed => ControlAppearance.Danger,
                    ProcessingStatus.EditedAfterOcr => ControlAppearance.Caution,
                    ProcessingStatus.Reviewed => ControlAppearance.Danger,
                    ProcessingStatus.Approved => ControlAppearance.Success,
                    _ => ControlAppearance.Secondary
                };
            }
            if (value is OcrStatus os)
            {
                return os switch
                {
                    OcrStatus.None => ControlAppearance.Secondary,
                    OcrStatus.Processing => ControlAppearance.Primary,
                    OcrStatus.Completed => ControlAppearance.Success,
                    OcrStatus.Failed => ControlAppearance.Danger,
                    OcrStatus.Disabled => ControlAppearance.Caution,
                    _ => ControlAppearance.Secondary
                };
            }
            if (value is QcStatus qs)
            {
                // Pending and ConditionalPass both map to Caution, so the badge alone cannot tell
                // them apart.
                return qs switch
                {
                    QcStatus.Pending => ControlAppearance.Caution,
                    QcStatus.Approved => ControlAppearance.Success,
                    QcStatus.Rejected => ControlAppearance.Danger,
                    QcStatus.ConditionalPass => ControlAppearance.Caution,
                    _ => ControlAppearance.Secondary
                };
            }
            if (value is RepositoryStatus rs)
            {
                // Only Active stands out, as Success. Archived, Disconnected and unknown values
                // all show as Secondary.
                return rs switch
                {
                    RepositoryStatus.Active => ControlAppearance.Success,
                    RepositoryStatus.Archived => ControlAppearance.Secondary,
                    RepositoryStatus.Disconnected => ControlAppearance.Secondary,
                    _ => ControlAppearance.Secondary
                };
            }
            // Command definitions for actions (icon buttons)
            if (value is string cmdName)
            {
                // Matching is exact and case-sensitive, so "delete" or " Delete" falls to
                // Secondary. Info is produced only by this string branch.
                return cmdName switch
                {
                    "Publish" => ControlAppearance.Success,
                    "UpdateVersion" => ControlAppearance.Primary,
                    "RestoreVersion" => ControlAppearance.Caution,
                    "SignDocument" => ControlAppearance.Info,
                    "Delete" => ControlAppearance.Danger,
                    _ => ControlAppearance.Secondary
                };
            }
            // Reached for numbers, other enum types and any object not matched above.
            return ControlAppearance.Secondary;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only source-to-target conversion is supported.
            throw new NotSupportedException();
        }
    }
}
