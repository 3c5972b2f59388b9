/*
 * Turns a fixed set of stamp presets, or free text, into frozen bitmaps that can be placed on a
 * document. Each entry in AvailablePresets pairs a key with a default colour string and exposes a
 * localized name, category and description that are looked up on every read and re-announced when
 * the interface language changes. GenerateStampBitmap opens a DrawingVisual and hands it to one
 * Render method chosen by key. That method draws borders and localized text through the shared
 * Create*Text helpers, and the visual is then rasterized at 96 DPI. GenerateTextBitmap does the
 * same for any text, sizing the bitmap from the measured text plus padding.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Application.Services;

namespace RenreLin.Services;

/// <summary>
/// Các mẫu con dấu được preset sẵn, có thể vẽ trực tiếp lên tài liệu.
/// Nhãn theo ngôn ngữ giao diện, render thành ảnh bằng WPF Drawing.
/// </summary>
public static class LegalStampPresets
{
    /// <summary>
    /// Bindable description of one preset. Only Key and DefaultColorHex are stored; the three text
    /// properties are computed from localization keys built as Stamp.{Key}.Name, .Category and
    /// .Desc.
    /// </summary>
    public class PresetStampInfo : ObservableObject
    {
        public string Key { get; }
        public string DefaultColorHex { get; }

        public string DisplayName => LocalizationService.Instance.GetString($"Stamp.{Key}.Name");
        public string Category => LocalizationService.Instance.GetString($"Stamp.{Key}.Category");
        public string Description => LocalizationService.Instance.GetString($"Stamp.{Key}.Desc");

        public PresetStampInfo(string key, string defaultColorHex)
        {
            Key = key;
            DefaultColorHex = defaultColorHex;
            // Each instance subscribes to the singleton's LanguageChanged event. Raising
            // PropertyChanged for the three computed properties makes bound views read them again,
            // now in the new language.
            LocalizationService.Instance.LanguageChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(Category));
                OnPropertyChanged(nameof(Description));
            };
        }
    }

    /// <summary>
    /// Presets offered for selection. A key listed here with no matching case in
    /// GenerateStampBitmap is drawn by RenderGenericStamp, using the key itself as the text. The
    /// Render methods in this class set their own colours, so changing DefaultColorHex does not
    /// change the drawn stamp.
    /// </summary>
    public static readonly PresetStampInfo[] AvailablePresets = new[]
    {
        new PresetStampInfo("BAN_SAO", "#FFE53935"),
        new PresetStampInfo("SAO_Y", "#FFE53935"),
        new PresetStampInfo("MAT", "#FFC62828"),
        new PresetStampInfo("HOA_TOC", "#FFE53935"),
        new PresetStampInfo("DA_THU_TIEN", "#FF1E88E5"),
        new PresetStampInfo("DA_PHE_DUYET", "#FF2E7D32"),
        new PresetStampInfo("QC_PASSED", "#FF00897B"),
        new PresetStampInfo("DAU_TRON", "#FFE53935"),
        new PresetStampInfo("CHU_KY_MAU", "#FF1565C0"),
    };

    /// <summary>
    /// width and height are device-independent units, and because the bitmap is made at 96 DPI they
    /// are also its pixel size. The same values go to both the render method and
    /// RenderTargetBitmap, except for DAU_TRON.
    /// </summary>
    public static BitmapSource GenerateStampBitmap(string presetKey, int width = 360, int height = 140)
    {
        var drawingVisual = new DrawingVisual();
        // Disposing the DrawingContext closes it and commits the drawing into the visual, so
        // rendering has to come after this block.
        using (var dc = drawingVisual.RenderOpen())
        {
            switch (presetKey)
            {
                case "BAN_SAO":
                    RenderBanSaoStamp(dc, width, height);
                    break;
                case "SAO_Y":
                    RenderSaoYStamp(dc, width, height);
                    break;
                case "MAT":
                    RenderMatStamp(dc, width, height);
                    break;
                case "HOA_TOC":
                    RenderHoaTocStamp(dc, width, height);
                    break;
                case "DA_THU_TIEN":
                    RenderDaThuTienStamp(dc, width, height);
                    break;
                case "DA_PHE_DUYET":
                    RenderDaPheDuyetStamp(dc, width, height);
                    break;
                case "QC_PASSED":
                    RenderQcPassedStamp(dc, width, height);
                    break;
                case "DAU_TRON":
                    // The round stamp needs a square canvas. With the defaults, Math.Min(360, 140)
                    // = 140, so the stamp is drawn and output at 140 by 140. Width and height are
                    // overwritten so the RenderTargetBitmap below matches.
                    int size = Math.Min(width, height);
                    RenderDauTronStamp(dc, size, size);
                    width = height = size;
                    break;
                case "CHU_KY_MAU":
                    RenderChuKyMau(dc, width, height);
                    break;
                default:
                    // Unknown keys fall back to a plain bordered box that shows the key string in
                    // the fallback colour.
                    RenderGenericStamp(dc, width, height, presetKey, "#FFE53935");
                    break;
            }
        }

        var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(drawingVisual);
        // Freezing makes the bitmap immutable and lets it be used from threads other than the one
        // that rendered it.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Renders any text as a stamp. colorHex must be a string that ColorConverter can parse, such
    /// as the #AARRGGBB form of the default; if it cannot, the conversion throws before anything is
    /// drawn.
    /// </summary>
    public static BitmapSource GenerateTextBitmap(string text, string fontName = "Segoe UI", double fontSize = 32, string colorHex = "#FFE53935", bool isBold = true, bool isItalic = false, bool hasBorder = true, int pad = 16)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
        brush.Freeze();

        var typeface = new Typeface(
            new FontFamily(fontName),
            isItalic ? FontStyles.Italic : FontStyles.Normal,
            isBold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);

        var ft = new FormattedText(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            brush,
            1.0);

        // Canvas size is the measured text rounded up, plus pad on each side. For example, text
        // 100.3 wide and 42.6 high with pad 16 gives 101 + 32 = 133 by 43 + 32 = 75.
        int w = (int)Math.Ceiling(ft.Width) + pad * 2;
        int h = (int)Math.Ceiling(ft.Height) + pad * 2;
        // The minimums keep a usable canvas for empty or tiny text. An empty string measures 0
        // wide, so w starts at 32 and is raised to 40.
        w = Math.Max(w, 40);
        h = Math.Max(h, 30);

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            if (hasBorder)
            {
                var borderPen = new Pen(brush, 2.5);
                borderPen.Freeze();
                // The border sits halfway into the padding. With pad 16 on a 133 by 75 canvas, the
                // rectangle starts at (8, 8) and is 117 by 59, leaving 8 units between the border
                // and the text.
                dc.DrawRoundedRectangle(null, borderPen, new Rect(pad / 2.0, pad / 2.0, w - pad, h - pad), 6, 6);
            }
            dc.DrawText(ft, new System.Windows.Point(pad, pad));
        }

        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// Draws a thick outer and a thin inner rounded border 5 units apart, with the label centred at
    /// 42% of height (58.8 for the default 140).
    /// </summary>
    private static void RenderBanSaoStamp(DrawingContext dc, int w, int h)
    {
        var brush = new SolidColorBrush(Color.FromRgb(229, 57, 53));
        brush.Freeze();
        var borderPen = new Pen(brush, 3.5);
        borderPen.Freeze();
        var innerBorderPen = new Pen(brush, 1.2);
        innerBorderPen.Freeze();

        dc.DrawRoundedRectangle(null, borderPen, new Rect(4, 4, w - 8, h - 8), 6, 6);
        dc.DrawRoundedRectangle(null, innerBorderPen, new Rect(9, 9, w - 18, h - 18), 4, 4);

        var ft = CreateBoldText(LocalizationService.Instance["stamp.S002"], h * 0.42, brush, "Arial", FontWeights.Black);
        // The -2 lifts the text slightly above true centre. Text is neither wrapped nor shrunk, so
        // a translation wider than w gets a negative x and is cut off at both edges.
        dc.DrawText(ft, new System.Windows.Point((w - ft.Width) / 2, (h - ft.Height) / 2 - 2));
    }

    /// <summary>
    /// Lays out rows by fractions of height: the title from y = 16, a rule at half height (70 for h
    /// = 140), the current date from 56% and a name line from 74%.
    /// </summary>
    private static void RenderSaoYStamp(DrawingContext dc, int w, int h)
    {
        var brush = new SolidColorBrush(Color.FromRgb(211, 47, 47));
        brush.Freeze();
        var borderPen = new Pen(brush, 3.0);
        borderPen.Freeze();
        var innerPen = new Pen(brush, 1.0);
        innerPen.Freeze();

        // Decorative double border like real red certification stamps
        dc.DrawRoundedRectangle(null, borderPen, new Rect(4, 4, w - 8, h - 8), 5, 5);
        dc.DrawRoundedRectangle(null, innerPen, new Rect(8, 8, w - 16, h - 16), 3, 3);

        var title = CreateBoldText(LocalizationService.Instance["stamp.S009"], h * 0.28, brush, "Arial", FontWeights.Bold);
        dc.DrawText(title, new System.Windows.Point((w - title.Width) / 2, 16));

        var line = new Pen(brush, 1.5);
        line.Freeze();
        dc.DrawLine(line, new System.Windows.Point(18, h * 0.50), new System.Windows.Point(w - 18, h * 0.50));

        // Day, month and year are passed separately to the St2I.T001 template, so their order and
        // separators come from the localized text.
        var date = CreateItalicText(LocalizationService.Instance.Format("St2I.T001", DateTime.Now.Day, DateTime.Now.Month, DateTime.Now.Year), h * 0.16, brush);
        dc.DrawText(date, new System.Windows.Point((w - date.Width) / 2, h * 0.56));

        var name = CreateMediumText(LocalizationService.Instance["stamp.S007"], h * 0.15, brush);
        dc.DrawText(name, new System.Windows.Point((w - name.Width) / 2, h * 0.74));
    }

    /// <summary>
    /// Draws a square-cornered single border. The main label is 48% of height and centred 4 units
    /// high; the smaller label is placed by its own measured height so its bottom sits 10 units
    /// above the canvas edge.
    /// </summary>
    private static void RenderMatStamp(DrawingContext dc, int w, int h)
    {
        var brush = new SolidColorBrush(Color.FromRgb(198, 40, 40));
        brush.Freeze();
        var borderPen = new Pen(brush, 4.0);
        borderPen.Freeze();

        dc.DrawRectangle(null, borderPen, new Rect(5, 5, w - 10, h - 10));

        var text = CreateBoldText(LocalizationService.Instance["stamp.S006"], h * 0.48, brush, "Arial Black", FontWeights.Bold);
        dc.DrawText(text, new System.Windows.Point((w - text.Width) / 2, (h - text.Height) / 2 - 4));

        var sub = CreateBoldText(LocalizationService.Instance["stamp.S003"], h * 0.15, brush, "Arial", FontWeights.Bold);
        dc.DrawText(sub, new System.Windows.Point((w - sub.Width) / 2, h - sub.Height - 10));
    }

    /// <summary>
    /// Draws a solid outer border and a dashed inner border 5 units inside it, with the label
    /// centred.
    /// </summary>
    private static void RenderHoaTocStamp(DrawingContext dc, int w, int h)
    {
        var brush = new SolidColorBrush(Color.FromRgb(229, 57, 53));
        brush.Freeze();
        var borderPen = new Pen(brush, 3.5);
        borderPen.Freeze();
        var dashPen = new Pen(brush, 1.5) { DashStyle = DashStyles.Dash };
        dashPen.Freeze();

        dc.DrawRoundedRectangle(null, borderPen, new Rect(5, 5, w - 10, h - 10), 6, 6);
        dc.DrawRoundedRectangle(null, dashPen, new Rect(10, 10, w - 20, h - 20), 4, 4);

        var text = CreateBoldText(LocalizationService.Instance["stamp.S011"], h * 0.38, brush, "Arial", FontWeights.ExtraBold);
        dc.DrawText(text, new System.Windows.Point((w - text.Width) / 2, (h - text.Height) / 2));
    }

    private static void RenderDaThuTienStamp(DrawingContext dc, int w, int h)
    {
        var brush = new SolidColorBrush(Color.FromRgb(30, 136, 229));
        brush.Freeze();
        var borderPen = new Pen(brush, 3.0);
        borderPen.Freeze();

        dc.DrawRoundedRectangle(null, borderPen, new Rect(5, 5, w - 10, h - 10), 6, 6);

        var mainText = CreateBoldText(LocalizationService.Instance["stamp.S010"], h * 0.36, brush, "Arial", FontWeights.Bold);
        dc.DrawText(mainText, new System.Windows.Point((w - mainText.Width) / 2, 14));

        // The whole DateTime is passed, so the St2I.T002 template decides which parts of it appear
        // and in what form.
        var dateText = CreateItalicText(LocalizationService.Instance.Format("St2I.T002", DateTime.Now), h * 0.20, brush, "Segoe UI");
        dc.DrawText(dateText, new System.Windows.Point((w - dateText.Width) / 2, h * 0.58));
    }

    private static void RenderDaPheDuyetStamp(DrawingContext dc, int w, int h)
    {
        var brush = new SolidColorBrush(Color.FromRgb(46, 125, 50));
        brush.Freeze();
        var borderPen = new Pen(brush, 3.0);
        borderPen.Freeze();

        dc.DrawRoundedRectangle(null, borderPen, new Rect(5, 5, w - 10, h - 10), 6, 6);

        var text = CreateBoldText(LocalizationService.Instance["stamp.S012"], h * 0.38, brush, "Arial", FontWeights.Bold);
        dc.DrawText(text, new System.Windows.Point((w - text.Width) / 2, (h - text.Height) / 2));
    }

    private static void RenderQcPassedStamp(DrawingContext dc, int w, int h)
    {
        var brush = new SolidColorBrush(Color.FromRgb(0, 137, 123));
        brush.Freeze();
        var borderPen = new Pen(brush, 3.0);
        borderPen.Freeze();

        dc.DrawRoundedRectangle(null, borderPen, new Rect(5, 5, w - 10, h - 10), 6, 6);

        // The QC PASSED line is a fixed literal and stays the same in every language; only the
        // smaller line below it comes from the localization service.
        var codeText = CreateBoldText("QC PASSED", h * 0.34, brush, "Arial Black", FontWeights.Bold);
        dc.DrawText(codeText, new System.Windows.Point((w - codeText.Width) / 2, 16));

        var nameText = CreateMediumText(LocalizationService.Instance["stamp.S005"], h * 0.16, brush);
        dc.DrawText(nameText, new System.Windows.Point((w - nameText.Width) / 2, h * 0.62));
    }

    /// <summary>
    /// Uses only the first argument, a square side. With size 140, the centre is 70, the outer
    /// radius 64, the inner radius 54 and the star font 36.4. The top label starts at y = 70 - 54 +
    /// 6 = 22, just inside the inner ring.
    /// </summary>
    private static void RenderDauTronStamp(DrawingContext dc, int size, int _)
    {
        var brush = new SolidColorBrush(Color.FromRgb(229, 57, 53));
        brush.Freeze();
        var borderPen = new Pen(brush, 3.5);
        borderPen.Freeze();
        var innerPen = new Pen(brush, 1.5);
        innerPen.Freeze();

        double center = size / 2.0;
        double r = center - 6;
        double innerR = center - 16;

        dc.DrawEllipse(null, borderPen, new System.Windows.Point(center, center), r, r);
        dc.DrawEllipse(null, innerPen, new System.Windows.Point(center, center), innerR, innerR);

        var star = new FormattedText(
            "★",
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI Symbol"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
            size * 0.26,
            brush,
            1.0);
        // Centring by the measured glyph box places the star in the middle of both rings.
        dc.DrawText(star, new System.Windows.Point(center - star.Width / 2, center - star.Height / 2));

        var band = CreateBoldText(LocalizationService.Instance["stamp.S004"], size * 0.09, brush, "Arial", FontWeights.Bold);
        dc.DrawText(band, new System.Windows.Point(center - band.Width / 2, center - innerR + 6));

        var vn = CreateBoldText(LocalizationService.Instance["stamp.S001"], size * 0.08, brush, "Arial", FontWeights.Bold);
        // The bottom label is placed by its own height so it ends 6 units above the inner ring's
        // lowest point, at y = 70 + 54 - 6 = 118 for size 140.
        dc.DrawText(vn, new System.Windows.Point(center - vn.Width / 2, center + innerR - vn.Height - 6));
    }

    /// <summary>
    /// Draws a hand-drawn-looking stroke from two chained cubic Bézier segments and a straight
    /// tail, then a script-style label. Points scale with w and h except the fixed start x of 25
    /// and end x of w - 20. For 360 by 140 the path runs from (25, 91) through (180, 56) and (306,
    /// 70) to (340, 105).
    /// </summary>
    private static void RenderChuKyMau(DrawingContext dc, int w, int h)
    {
        var brush = new SolidColorBrush(Color.FromRgb(21, 101, 192));
        brush.Freeze();
        var penWave = new Pen(brush, 2.5)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };
        penWave.Freeze();

        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // The figure is neither filled nor closed, so only the open line is drawn, with round
            // caps at both ends from penWave.
            ctx.BeginFigure(new System.Windows.Point(25, h * 0.65), isFilled: false, isClosed: false);
            ctx.BezierTo(
                new System.Windows.Point(w * 0.25, h * 0.15),
                new System.Windows.Point(w * 0.35, h * 0.85),
                new System.Windows.Point(w * 0.50, h * 0.40),
                isStroked: true, isSmoothJoin: true);
            ctx.BezierTo(
                new System.Windows.Point(w * 0.65, h * 0.10),
                new System.Windows.Point(w * 0.70, h * 0.75),
                new System.Windows.Point(w * 0.85, h * 0.50),
                isStroked: true, isSmoothJoin: true);
            // Trail off at the end
            ctx.LineTo(new System.Windows.Point(w - 20, h * 0.75), isStroked: true, isSmoothJoin: true);
        }
        // The geometry is frozen before drawing, like the brushes and pens, so nothing shared by
        // the frozen bitmap can change afterwards.
        geo.Freeze();
        dc.DrawGeometry(null, penWave, geo);

        var baseline = CreateItalicText(LocalizationService.Instance["stamp.S008"], h * 0.25, brush, "Segoe Script", FontWeights.Bold);
        // The label's top is at 65% of height, the same y as the stroke's start point, so the text
        // sits under the left part of the stroke.
        dc.DrawText(baseline, new System.Windows.Point((w - baseline.Width) / 2, h * 0.65));
    }

    /// <summary>
    /// Fallback layout for unknown keys: one rounded border and the given text centred at 35% of
    /// height. colorHex is parsed by ColorConverter, as in GenerateTextBitmap.
    /// </summary>
    private static void RenderGenericStamp(DrawingContext dc, int w, int h, string text, string colorHex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
        brush.Freeze();
        var pen = new Pen(brush, 3.0);
        pen.Freeze();
        dc.DrawRoundedRectangle(null, pen, new Rect(5, 5, w - 10, h - 10), 6, 6);

        var ft = CreateBoldText(text, h * 0.35, brush, "Arial", FontWeights.Bold);
        dc.DrawText(ft, new System.Windows.Point((w - ft.Width) / 2, (h - ft.Height) / 2));
    }

    /// <summary>
    /// The three Create*Text helpers differ only in their default style and weight: this one is
    /// upright and Bold unless a weight is given, CreateMediumText is upright SemiBold, and
    /// CreateItalicText is italic Normal. All use invariant culture, left-to-right flow and 1.0
    /// pixels per DIP, which matches the 96 DPI bitmaps.
    /// </summary>
    private static FormattedText CreateBoldText(string text, double size, SolidColorBrush brush, string family = "Arial", FontWeight? weight = null)
    {
        return new FormattedText(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily(family), FontStyles.Normal, weight ?? FontWeights.Bold, FontStretches.Normal),
            size,
            brush,
            1.0);
    }

    /// <summary>
    /// Used for the smaller secondary lines of the SAO_Y and QC_PASSED stamps, where SemiBold sets
    /// them apart from the Bold titles.
    /// </summary>
    private static FormattedText CreateMediumText(string text, double size, SolidColorBrush brush, string family = "Arial", FontWeight? weight = null)
    {
        return new FormattedText(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily(family), FontStyles.Normal, weight ?? FontWeights.SemiBold, FontStretches.Normal),
            size,
            brush,
            1.0);
    }

    /// <summary>
    /// Used for dates and the signature label. The signature caller passes Segoe Script and Bold,
    /// which replace the Arial and Normal defaults.
    /// </summary>
    private static FormattedText CreateItalicText(string text, double size, SolidColorBrush brush, string family = "Arial", FontWeight? weight = null)
    {
        return new FormattedText(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily(family), FontStyles.Italic, weight ?? FontWeights.Normal, FontStretches.Normal),
            size,
            brush,
            1.0);
    }
}
