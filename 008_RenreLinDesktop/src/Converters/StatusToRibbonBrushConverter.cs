/*
 * Chooses a ribbon brush for a project or batch status, or a darker corner brush when the
 * parameter is "Corner" in any case. Each status maps to a colour pair held in static fields built
 * by CreateFrozenBrush, and those brushes are shared by every conversion and instance. Anything
 * unmatched, including null, gets the slate pair.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using RenreLin.Domain.Enums;

namespace RenreLin.Converters
{
    /// <summary>
    /// Maps project/batch status to the angled top-right corner ribbon color.
    /// </summary>
    public class StatusToRibbonBrushConverter : IValueConverter
    {
        // Colors frozen once and reused — conversions fire per status update
        private static readonly SolidColorBrush BlueRibbon = CreateFrozenBrush("#1677FF");
        /// <summary>
        /// Each colour has a Ribbon brush and a darker Corner brush, and Convert picks between the
        /// two by the parameter alone.
        /// </summary>
        private static readonly SolidColorBrush BlueCorner = CreateFrozenBrush("#0958D9");
        private static readonly SolidColorBrush GreenRibbon = CreateFrozenBrush("#16A34A");
        private static readonly SolidColorBrush GreenCorner = CreateFrozenBrush("#14532D");
        private static readonly SolidColorBrush AmberRibbon = CreateFrozenBrush("#D97706");
        private static readonly SolidColorBrush AmberCorner = CreateFrozenBrush("#92400E");
        private static readonly SolidColorBrush SlateRibbon = CreateFrozenBrush("#64748B");
        private static readonly SolidColorBrush SlateCorner = CreateFrozenBrush("#334155");
        private static readonly SolidColorBrush MutedRibbon = CreateFrozenBrush("#6B7280");
        private static readonly SolidColorBrush MutedCorner = CreateFrozenBrush("#374151");
        private static readonly SolidColorBrush CyanRibbon = CreateFrozenBrush("#0284C7");
        private static readonly SolidColorBrush CyanCorner = CreateFrozenBrush("#0369A1");
        private static readonly SolidColorBrush RedRibbon = CreateFrozenBrush("#DC2626");
        private static readonly SolidColorBrush RedCorner = CreateFrozenBrush("#991B1B");

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-string or missing parameter counts as not Corner, which gives the ribbon
            // colour.
            var isCorner = string.Equals(parameter as string, "Corner", StringComparison.OrdinalIgnoreCase);
            // Constant patterns on object match only a boxed value of that exact enum type. An int
            // 1 or a status name string therefore falls to slate.
            return value switch
            {
                ProjectStatus.Draft => isCorner ? SlateCorner : SlateRibbon,
                ProjectStatus.Active => isCorner ? BlueCorner : BlueRibbon,
                ProjectStatus.InQc => isCorner ? AmberCorner : AmberRibbon,
                ProjectStatus.Completed => isCorner ? GreenCorner : GreenRibbon,
                ProjectStatus.Archived => isCorner ? MutedCorner : MutedRibbon,

                BatchStatus.Created => isCorner ? SlateCorner : SlateRibbon,
                BatchStatus.Scanning or BatchStatus.Ocr or BatchStatus.Indexing
                    => isCorner ? CyanCorner : CyanRibbon,
                BatchStatus.Qc => isCorner ? AmberCorner : AmberRibbon,
                BatchStatus.Approved or BatchStatus.Exported or BatchStatus.Synced
                    => isCorner ? GreenCorner : GreenRibbon,

                _ => isCorner ? SlateCorner : SlateRibbon,
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();

        /// <summary>
        /// Freezing makes the brush immutable and readable from any thread, which sharing it
        /// through static fields requires.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(string hex)
        {
            // ColorConverter parses the "#RRGGBB" text into an opaque Color.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
