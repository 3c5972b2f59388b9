/*
 * Applies the current scan profile to a WIA scan item before acquisition, setting color type, bit
 * depth, resolution and scan area. It sets these in three independent groups, each in its own try
 * block, so a failure in one still lets the later groups run. Resolution is set before the area
 * because the pixel extents are computed from the same dpi. Afterwards it reads the extents back
 * and writes diagnostics to the debug output.
 */
using RenreLin.Domain.Enums;
using RenreLin.Domain.Entities;
using RenreLin.Scanner.Abstractions;
using System.Diagnostics;

namespace RenreLin.Scanner.Twain
{
    public partial class WiaScannerDevice : IScannerDevice, IDisposable
    {
        public void ConfigureScanItemProperties(dynamic scanItem)
        {
            // Without a profile nothing is set and the item keeps its existing properties.
            if (_currentProfile == null) return;
            // A zero or negative resolution falls back to 300 dpi, which is also used for the
            // extent math below.
            int dpi = _currentProfile.Resolution > 0 ? _currentProfile.Resolution : 300;

            try
            {
                int intent;
                switch (_currentProfile.ColorMode)
                {
                    case ColorMode.Grayscale: intent = 2; break;
                    case ColorMode.Bitonal: intent = 4; break;
                    default: intent = 1; break;
                }
                SetWiaProperty(scanItem.Properties, WIA_IPS_CUR_INTENT, intent);
                int dataType;
                switch (_currentProfile.ColorMode)
                {
                    case ColorMode.Grayscale: dataType = 2; break;
                    case ColorMode.Bitonal: dataType = 0; break;
                    default: dataType = 3; break;
                }
                int depth;
                switch (_currentProfile.ColorMode)
                {
                    case ColorMode.Grayscale: depth = 8; break;
                    case ColorMode.Bitonal: depth = 1; break;
                    default: depth = 24; break;
                }
                // Only for Bitonal does a rejected data type trigger fallbacks; for other modes a
                // rejection is ignored and depth is still written.
                if (!SetWiaProperty(scanItem.Properties, WIA_IPA_DATATYPE, dataType) && 
                    _currentProfile.ColorMode == ColorMode.Bitonal)
                {
                    if (!SetWiaProperty(scanItem.Properties, WIA_IPA_DATATYPE, 1))
                    {
                        // If only value 2 is accepted, depth becomes 8, the same depth this method
                        // uses for grayscale.
                        if (SetWiaProperty(scanItem.Properties, WIA_IPA_DATATYPE, 2))
                        {
                            depth = 8;
                        }
                    }
                }

                SetWiaProperty(scanItem.Properties, WIA_IPA_DEPTH, depth);
            }
            catch (Exception) { }

            try
            {
                SetWiaProperty(scanItem.Properties, WIA_IPS_XRES, dpi);
                SetWiaProperty(scanItem.Properties, WIA_IPS_YRES, dpi);
            }
            catch (Exception) { }

            try
            {
                // The origin is reset to the top-left so the extents below cover the page from its
                // corner.
                SetWiaProperty(scanItem.Properties, WIA_IPS_XPOS, 0);
                SetWiaProperty(scanItem.Properties, WIA_IPS_YPOS, 0);

                var (widthMm, heightMm) = GetPaperSizeMm(_currentProfile.PaperSize);
                int widthPx = (int)Math.Round(widthMm / 25.4 * dpi);
                // Height gets 3% extra; for example, 210 × 297 mm at 300 dpi gives 2480 × 3613 px.
                int heightPx = (int)Math.Round(heightMm / 25.4 * dpi * 1.03);

                int? maxWidth = GetWiaPropertyMax(scanItem.Properties, WIA_IPS_XEXTENT);
                int? maxHeight = GetWiaPropertyMax(scanItem.Properties, WIA_IPS_YEXTENT);

                // A known, positive device maximum clamps the size; a null or non-positive maximum
                // leaves the computed value.
                if (maxWidth != null && maxWidth.Value > 0)
                    widthPx = Math.Min(widthPx, maxWidth.Value);
                if (maxHeight != null && maxHeight.Value > 0)
                    heightPx = Math.Min(heightPx, maxHeight.Value);

                SetWiaProperty(scanItem.Properties, WIA_IPS_XEXTENT, widthPx);
                SetWiaProperty(scanItem.Properties, WIA_IPS_YEXTENT, heightPx);
                
                // Reads back what the driver kept, which may differ from what was requested.
                var currWidth = GetWiaPropertyValue(scanItem.Properties, WIA_IPS_XEXTENT);
                var currHeight = GetWiaPropertyValue(scanItem.Properties, WIA_IPS_YEXTENT);
                Debug.WriteLine($"[WIA-DIAG] Paper {_currentProfile.PaperSize} + {dpi}DPI → " +
                    $"extent=[{widthPx}×{heightPx}], after set=[{currWidth}×{currHeight}]");
                // Only warns when a read-back extent is more than 1.5 times the requested one;
                // nothing is changed.
                if (currHeight > heightPx * 1.5 || currWidth > widthPx * 1.5)
                    Debug.WriteLine($"[WIA-DIAG] Page dài bất thường! YEXTENT=[{currHeight}] >> expected [{heightPx}]");
            }
            catch (Exception) { }
        }
    }
}
