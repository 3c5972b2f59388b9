// Stands in for the WPF-UI library (Wpf.Ui): the enums RenreLin uses, with only the values it names.
namespace Wpf.Ui.Controls
{
    public enum ControlAppearance
    {
        Primary,
        Secondary,
        Info,
        Danger,
        Success,
        Caution
    }

    public enum WindowBackdropType
    {
        /// <summary>
        /// Mica is 0 here, but WPF-UI's enum starts with None and Auto, so numbers differ and a
        /// default value means Mica, not None.
        /// </summary>
        Mica
    }

    public enum NavigationViewPaneDisplayMode
    {
        Left
    }

    public enum NavigationViewBackButtonVisible
    {
        Collapsed
    }

    public enum ContentDialogButton
    {
        Primary,
        Close
    }

    public enum ContentDialogResult
    {
        None,
        Primary,
        Secondary
    }

    public enum MessageBoxResult
    {
        None,
        Primary
    }

    public enum SymbolRegular
    {
        /// <summary>
        /// These are numbered in sequence from zero, unlike WPF-UI, where each symbol's value is
        /// its font glyph code.
        /// </summary>
        AccessTime24,
        Add24,
        Alert24,
        AlignLeft24,
        Apps24,
        ArrowDown24,
        ArrowDownload24,
        ArrowLeftRight24,
        ArrowUp24,
        ArrowUpDown24,
        BarcodeScanner24,
        BotAdd24,
        Call24,
        Camera24,
        CellularData24,
        Certificate24,
        ChartMultiple24,
        CheckmarkCircle24,
        ChevronDown24,
        ChevronLeft24,
        ChevronRight24,
        ChevronUp24,
        CircleSmall24,
        ClipboardAdd24,
        Clock24,
        CloudDatabase24,
        DataBarVertical24,
        Database24,
        DatabaseSearch24,
        DateTime24,
        Delete24,
        Device24,
        Devices24,
        DismissCircle24,
        Document24,
        DocumentAdd24,
        DocumentBulletList24,
        DocumentCopy24,
        DocumentDismiss24,
        DocumentMultiple24,
        DocumentPageBreak24,
        DocumentSearch24,
        DocumentText24,
        Edit24,
        Equal20,
        ErrorCircle24,
        Folder24,
        FullScreenMaximize24,
        Home24,
        Image24,
        Info24,
        Key24,
        Layer24,
        LayerPerson24,
        Link24,
        Location24,
        MediaImage24,
        Options24,
        Pen24,
        PenSparkle24,
        People24,
        Person24,
        QrCode24,
        ScaleFill24,
        ScanText24,
        Scanner24,
        Search24,
        Settings24,
        ShieldCheckmark24,
        ShieldError24,
        ShieldQuestion24,
        SlideSettings24,
        Star24,
        Tag24,
        TextCaseTitle24,
        TextFont24,
        TextT24,
        Timer24,
        Wand24,
        Warning16,
        Warning24
    }
}

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme
    {
        Dark,
        Light
    }
}
