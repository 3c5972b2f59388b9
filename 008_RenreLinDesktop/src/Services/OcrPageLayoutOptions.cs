namespace RenreLin.Services;

/// <summary>
/// Khung trang (khổ giấy và lề) tính bằng DIP WPF, dùng bởi
/// <see cref="OcrFlowDocumentBuilder"/> để dựng trang tài liệu từ nguồn OCR.
/// </summary>
public sealed record OcrPageLayoutOptions
{
    /// <summary>
    /// WPF uses 96 DIP per inch and an inch is 2.54 cm, so 1 cm is about 37.8 DIP and 21 cm is
    /// about 793.7 DIP.
    /// </summary>
    private const double DipsPerCentimeter = 96d / 2.54d;

    /// <summary>Khổ A4 (210 x 297 mm) với lề 30/20/15/20 mm.</summary>
    public static OcrPageLayoutOptions A4 { get; } = FromCentimeters(
        21d,
        29.7d,
        marginLeftCm: 3d,
        marginTopCm: 2d,
        marginRightCm: 1.5d,
        marginBottomCm: 2d);

    public double PageWidthDip
    {
        get;
        init => field = value;
    }

    public double PageHeightDip
    {
        get;
        init => field = value;
    }

    public double MarginLeftDip
    {
        get;
        init => field = value;
    }

    public double MarginTopDip
    {
        get;
        init => field = value;
    }

    public double MarginRightDip
    {
        get;
        init => field = value;
    }

    public double MarginBottomDip
    {
        get;
        init => field = value;
    }

    /// <summary>
    /// The 96 DIP (one inch) floor also covers values set directly through the initializers.
    /// </summary>
    public double ContentWidthDip =>
        Math.Max(96d, PageWidthDip - MarginLeftDip - MarginRightDip);

    public double ContentHeightDip =>
        Math.Max(96d, PageHeightDip - MarginTopDip - MarginBottomDip);

    public static OcrPageLayoutOptions FromCentimeters(
        double pageWidthCm,
        double pageHeightCm,
        double marginLeftCm,
        double marginTopCm,
        double marginRightCm,
        double marginBottomCm)
    {
        var hasPhysicalPageWidth = IsPhysicalLength(pageWidthCm);
        var hasPhysicalPageHeight = IsPhysicalLength(pageHeightCm);
        // Width and height fall back to A4 separately, so one missing side gives a mixed size.
        pageWidthCm = hasPhysicalPageWidth ? pageWidthCm : 21d;
        pageHeightCm = hasPhysicalPageHeight ? pageHeightCm : 29.7d;

        var shortSide = Math.Min(pageWidthCm, pageHeightCm);
        if (shortSide > 0 && shortSide < 14.8d)
        {
            // Pages whose short side is below 14.8 cm are scaled up so the
            // short side becomes 21 cm, avoiding a tiny FlowDocument.
            var normalization = 21d / shortSide;
            // For example, a 10 x 15 cm page is scaled by 2.1 to 21 x 31.5 cm.
            pageWidthCm *= normalization;
            pageHeightCm *= normalization;
        }

        var leftCm = SafeMargin(marginLeftCm, pageWidthCm);
        // The right margin is limited by the width left after the left margin, so the content
        // always keeps at least 2.54 cm and the left margin wins when both are too large.
        var rightCm = SafeMargin(marginRightCm, pageWidthCm - leftCm);
        var topCm = SafeMargin(marginTopCm, pageHeightCm);
        var bottomCm = SafeMargin(marginBottomCm, pageHeightCm - topCm);

        return new OcrPageLayoutOptions
        {
            PageWidthDip = pageWidthCm * DipsPerCentimeter,
            PageHeightDip = pageHeightCm * DipsPerCentimeter,
            MarginLeftDip = leftCm * DipsPerCentimeter,
            MarginTopDip = topCm * DipsPerCentimeter,
            MarginRightDip = rightCm * DipsPerCentimeter,
            MarginBottomDip = bottomCm * DipsPerCentimeter
        };
    }

    private static bool IsPhysicalLength(double value)
    {
        // Treat non-finite values and values of 1 cm or less as absent
        // metadata and fall back to A4.
        return double.IsFinite(value) && value > 1d;
    }

    private static double SafeMargin(double value, double availableCm)
    {
        if (!double.IsFinite(value))
        {
            return 0d;
        }

        return Math.Clamp(value, 0d, Math.Max(0d, availableCm - 2.54d));
    }
}
