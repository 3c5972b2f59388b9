using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using RenreLin.Views.Controls;

namespace RenreLin.Views.Pages
{
    public partial class ScanWorkspacePage
    {
        internal Grid HeaderCommandBar = new Grid();
        internal ToggleButton WorkspaceScopeToggle = new ToggleButton();
        internal Popup WorkspaceScopePopup = new Popup();
        internal ToggleButton AdvancedOptionsToggle = new ToggleButton();
        internal Popup AdvancedOptionsPopup = new Popup();
        internal Wpf.Ui.Controls.TextBox NamingTemplateTextBox = new Wpf.Ui.Controls.TextBox();
        internal ToggleButton StatusCenterToggle = new ToggleButton();
        internal Popup StatusCenterPopup = new Popup();
        internal ToggleButton FolderWatchConfigToggle = new ToggleButton();
        internal Popup FolderWatchPopup = new Popup();

        internal ColumnDefinition DocumentTreeColumnDef = new ColumnDefinition();
        internal Border DocumentTreePanelBorder = new Border();
        internal Wpf.Ui.Controls.Button AddDocumentOrPageMenuButton = new Wpf.Ui.Controls.Button();
        internal TreeView DocumentsTreeView = new TreeView();
        internal Button ToggleDocumentTreePanelButton = new Button();
        internal Wpf.Ui.Controls.SymbolIcon ToggleDocTreeIcon = new Wpf.Ui.Controls.SymbolIcon();
        internal GridSplitter LeftGridSplitter = new GridSplitter();

        internal ToggleButton PageOrderMenuToggle = new ToggleButton();
        internal Popup PageOrderMenuPopup = new Popup();
        internal ToggleButton FreeRotateToggle = new ToggleButton();
        internal Popup FreeRotatePopup = new Popup();
        internal Wpf.Ui.Controls.Button ViewModeMenuButton = new Wpf.Ui.Controls.Button();
        internal ToggleButton PageInfoToggle = new ToggleButton();
        internal Popup PageInfoPopup = new Popup();
        internal ComboBox CropAspectRatioComboBox = new ComboBox();
        internal Wpf.Ui.Controls.Button CornerUnitButton = new Wpf.Ui.Controls.Button();
        internal DocumentRulerControl TopRuler = new DocumentRulerControl();
        internal DocumentRulerControl LeftRuler = new DocumentRulerControl();

        internal ScrollViewer ImageScrollViewer = new ScrollViewer();
        internal Grid SingleAndTwoPagesContainer = new Grid();
        internal Grid ImageWrapperGrid = new Grid();
        internal Grid ViewerRotateAnimationHost = new Grid();
        internal ScaleTransform ViewerRotateScaleTransform = new ScaleTransform();
        internal RotateTransform ViewerRotateAnimationTransform = new RotateTransform();
        internal Border ViewerPaperBorder = new Border();
        internal Image ViewerImage = new Image();
        internal Rectangle AlignmentGridRect = new Rectangle();

        internal Canvas MarginGuidesCanvas = new Canvas();
        internal ScaleTransform MarginRotateScaleTransform = new ScaleTransform();
        internal RotateTransform MarginRotateAnimationTransform = new RotateTransform();
        internal Path MarginShadingPath = new Path();
        internal Line MarginGuideLeft = new Line();
        internal Line MarginGuideRight = new Line();
        internal Line MarginGuideTop = new Line();
        internal Line MarginGuideBottom = new Line();
        internal Border MarginBadgeLeft = new Border();
        internal TextBlock MarginBadgeLeftText = new TextBlock();
        internal Border MarginBadgeRight = new Border();
        internal TextBlock MarginBadgeRightText = new TextBlock();
        internal Border MarginBadgeTop = new Border();
        internal TextBlock MarginBadgeTopText = new TextBlock();
        internal Border MarginBadgeBottom = new Border();
        internal TextBlock MarginBadgeBottomText = new TextBlock();

        internal Canvas LayersCanvas = new Canvas();
        internal Canvas LayersVisualContainer = new Canvas();
        internal Canvas LayerTransformCanvas = new Canvas();
        internal Rectangle LayerBBoxRect = new Rectangle();
        internal Border LayerMoveHandle = new Border();
        internal Rectangle LayerHandleTL = new Rectangle();
        internal Rectangle LayerHandleTR = new Rectangle();
        internal Rectangle LayerHandleBL = new Rectangle();
        internal Rectangle LayerHandleBR = new Rectangle();
        internal Rectangle LayerHandleTop = new Rectangle();
        internal Rectangle LayerHandleBottom = new Rectangle();
        internal Rectangle LayerHandleLeft = new Rectangle();
        internal Rectangle LayerHandleRight = new Rectangle();
        internal Line LayerRotateStem = new Line();
        internal Ellipse LayerRotateHandle = new Ellipse();
        internal Border LayerInfoBadge = new Border();
        internal TextBlock LayerInfoBadgeText = new TextBlock();

        internal Canvas MetadataVisualCanvas = new Canvas();

        internal Canvas CropCanvas = new Canvas();
        internal Path CropExpandedMarginPath = new Path();
        internal Path CropMaskPath = new Path();
        internal Rectangle CropBoxRect = new Rectangle();
        internal Line CropGridH1 = new Line();
        internal Line CropGridH2 = new Line();
        internal Line CropGridV1 = new Line();
        internal Line CropGridV2 = new Line();
        internal Rectangle HandleTopLeft = new Rectangle();
        internal Rectangle HandleTopRight = new Rectangle();
        internal Rectangle HandleBottomLeft = new Rectangle();
        internal Rectangle HandleBottomRight = new Rectangle();
        internal Rectangle HandleTop = new Rectangle();
        internal Rectangle HandleBottom = new Rectangle();
        internal Rectangle HandleLeft = new Rectangle();
        internal Rectangle HandleRight = new Rectangle();
        internal Border CropDimensionsBadge = new Border();
        internal TextBlock CropDimensionsBadgeText = new TextBlock();

        internal Canvas EraseCanvas = new Canvas();
        internal Canvas EraseStrokesContainer = new Canvas();
        internal Rectangle EraseRectMarquee = new Rectangle();
        internal Ellipse BrushCursorCircle = new Ellipse();

        internal Canvas SplitCanvas = new Canvas();
        internal Rectangle SplitPart1Mask = new Rectangle();
        internal Rectangle SplitPart2Mask = new Rectangle();
        internal Line SplitLine = new Line();
        internal Border SplitDragHandle = new Border();
        internal Wpf.Ui.Controls.SymbolIcon SplitHandleIcon = new Wpf.Ui.Controls.SymbolIcon();
        internal Border SplitPart1Badge = new Border();
        internal TextBlock SplitPart1BadgeText = new TextBlock();
        internal Border SplitPart2Badge = new Border();
        internal TextBlock SplitPart2BadgeText = new TextBlock();

        internal Canvas SelectorCanvas = new Canvas();
        internal Path SelectorMaskPath = new Path();
        internal Rectangle SelectorBoxRect = new Rectangle();
        internal Rectangle SelHandleTopLeft = new Rectangle();
        internal Rectangle SelHandleTopRight = new Rectangle();
        internal Rectangle SelHandleBottomLeft = new Rectangle();
        internal Rectangle SelHandleBottomRight = new Rectangle();
        internal Rectangle SelHandleTop = new Rectangle();
        internal Rectangle SelHandleBottom = new Rectangle();
        internal Rectangle SelHandleLeft = new Rectangle();
        internal Rectangle SelHandleRight = new Rectangle();
        internal Border SelectorDimensionsBadge = new Border();
        internal TextBlock SelectorDimensionsBadgeText = new TextBlock();

        internal Image CompanionImage = new Image();
        internal Grid ContinuousFlowContainer = new Grid();

        internal ScrollViewer ToolPaletteScrollViewer = new ScrollViewer();
        internal ToggleButton ProcessImageToggle = new ToggleButton();
        internal Popup ProcessImagePopup = new Popup();
        internal ToggleButton AutoToolsToggle = new ToggleButton();
        internal Popup AutoToolsPopup = new Popup();
        internal ToggleButton ExpandCanvasToggle = new ToggleButton();
        internal Popup ExpandCanvasPopup = new Popup();
        internal ToggleButton MarginRulerToggle = new ToggleButton();
        internal Popup MarginRulerPopup = new Popup();
        internal ToggleButton SplitToolToggle = new ToggleButton();
        internal Popup SplitToolPopup = new Popup();
        internal ToggleButton BrightnessContrastToggle = new ToggleButton();
        internal Popup BrightnessContrastPopup = new Popup();
        internal ToggleButton DenoiseSharpenToggle = new ToggleButton();
        internal Popup DenoiseSharpenPopup = new Popup();
        internal ToggleButton CleanToggle = new ToggleButton();
        internal Popup CleanPopup = new Popup();
        internal ToggleButton AdvancedToolsToggle = new ToggleButton();
        internal Popup AdvancedToolsPopup = new Popup();
        internal ToggleButton ProfileToggle = new ToggleButton();
        internal Popup ProfilePopup = new Popup();
        internal Wpf.Ui.Controls.TextBox NewProfileNameTextBox = new Wpf.Ui.Controls.TextBox();

        internal Button ToggleThumbnailStripButton = new Button();
        internal Wpf.Ui.Controls.SymbolIcon ToggleThumbnailIcon = new Wpf.Ui.Controls.SymbolIcon();
        internal Border ThumbnailStripBorder = new Border();
        internal ListBox ThumbnailsListBox = new ListBox();

        internal Wpf.Ui.Controls.TextBox QuickCreateProjectNameTextBox = new Wpf.Ui.Controls.TextBox();
        internal Wpf.Ui.Controls.TextBox QuickCreateBatchCodeTextBox = new Wpf.Ui.Controls.TextBox();

        private void InitializeLayout()
        {
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.ColumnDefinitions.Add(DocumentTreeColumnDef);
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Header command bar
            var namingTokens = new ItemsControl { ItemTemplate = NamingTokenChipTemplate() };
            namingTokens.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("NamingTokens"));
            FillFlyout(AdvancedOptionsPopup, NamingTemplateTextBox, namingTokens);
            AddChildren(HeaderCommandBar,
                WorkspaceScopeToggle, WorkspaceScopePopup,
                AdvancedOptionsToggle, AdvancedOptionsPopup,
                StatusCenterToggle, StatusCenterPopup,
                FolderWatchConfigToggle, FolderWatchPopup);
            Grid.SetRow(HeaderCommandBar, 0);
            Grid.SetColumnSpan(HeaderCommandBar, 4);

            // Document tree panel
            AddDocumentOrPageMenuButton.Click += AddDocumentOrPageMenuButton_Click;
            DocumentsTreeView.SelectedItemChanged += DocumentsTreeView_SelectedItemChanged;
            DocumentsTreeView.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(DocumentsTreeView_ItemExpanded));
            DocumentsTreeView.DragOver += DocumentsTreeView_DragOver;
            DocumentsTreeView.Drop += DocumentsTreeView_Drop;
            DocumentsTreeView.PreviewMouseLeftButtonDown += DocumentsTreeView_PreviewMouseLeftButtonDown;
            DocumentsTreeView.PreviewMouseWheel += DocumentsTreeView_PreviewMouseWheel;
            DocumentsTreeView.MouseMove += DocumentsTreeView_MouseMove;
            DocumentsTreeView.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Documents"));
            DocumentsTreeView.ItemTemplate = DocumentNodeTemplate();
            DocumentsTreeView.ItemContainerStyle = ContainerStyle(typeof(TreeViewItem),
                (PreviewMouseRightButtonDownEvent, new MouseButtonEventHandler(TreeViewItem_PreviewMouseRightButtonDown)));

            var documentTreePanel = new DockPanel();
            DockPanel.SetDock(AddDocumentOrPageMenuButton, Dock.Top);
            AddChildren(documentTreePanel, AddDocumentOrPageMenuButton, DocumentsTreeView);
            DocumentTreePanelBorder.Child = documentTreePanel;
            Grid.SetRow(DocumentTreePanelBorder, 1);
            Grid.SetColumn(DocumentTreePanelBorder, 0);

            ToggleDocumentTreePanelButton.Content = ToggleDocTreeIcon;
            ToggleDocumentTreePanelButton.Click += ToggleDocumentTreePanel_Click;
            Grid.SetRow(LeftGridSplitter, 1);
            Grid.SetColumn(LeftGridSplitter, 1);

            // Viewer toolbar
            FillFlyout(PageOrderMenuPopup, CloseFlyoutButtons(4));
            FillFlyout(FreeRotatePopup, CloseFlyoutButtons(2));
            ViewModeMenuButton.Click += ViewModeMenuButton_Click;
            FillFlyout(PageInfoPopup, CloseFlyoutButtons(1));

            CropAspectRatioComboBox.SelectionChanged += CropAspectRatio_SelectionChanged;
            var cropToolbar = new StackPanel { Orientation = Orientation.Horizontal };
            AddChildren(cropToolbar,
                CropAspectRatioComboBox,
                CreateButton(CropExpandToPaper_Click),
                CreateButton(CropSelectAll_Click),
                CreateButton(CropFitToView_Click),
                CreateButton(CropApply_Click));

            var eraseToolbar = new StackPanel { Orientation = Orientation.Horizontal };
            AddChildren(eraseToolbar,
                CreateButton(EraseUndoStroke_Click),
                CreateButton(EraseClearAll_Click),
                CreateButton(EraseApply_Click),
                CreateButton(EraseCancel_Click));

            var viewerToolbar = new StackPanel { Orientation = Orientation.Horizontal };
            AddChildren(viewerToolbar,
                ToggleDocumentTreePanelButton,
                PageOrderMenuToggle, PageOrderMenuPopup,
                FreeRotateToggle, FreeRotatePopup,
                ViewModeMenuButton,
                PageInfoToggle, PageInfoPopup,
                cropToolbar, eraseToolbar);

            // Viewer surface
            ImageScrollViewer.PreviewMouseWheel += ImageScrollViewer_PreviewMouseWheel;
            ImageScrollViewer.PreviewMouseLeftButtonDown += ImageScrollViewer_PreviewMouseLeftButtonDown;
            ImageScrollViewer.PreviewMouseMove += ImageScrollViewer_PreviewMouseMove;
            ImageScrollViewer.PreviewMouseLeftButtonUp += ImageScrollViewer_PreviewMouseLeftButtonUp;

            ViewerRotateAnimationHost.RenderTransform = new TransformGroup
            {
                Children = { ViewerRotateScaleTransform, ViewerRotateAnimationTransform }
            };
            ViewerImage.SizeChanged += ViewerImage_SizeChanged;
            ViewerPaperBorder.Child = ViewerImage;
            AddChildren(ViewerRotateAnimationHost, ViewerPaperBorder, AlignmentGridRect);

            // Margin guides
            MarginGuidesCanvas.RenderTransform = new TransformGroup
            {
                Children = { MarginRotateScaleTransform, MarginRotateAnimationTransform }
            };
            MarginGuidesCanvas.PreviewMouseLeftButtonDown += MarginGuidesCanvas_PreviewMouseLeftButtonDown;
            MarginGuidesCanvas.PreviewMouseMove += MarginGuidesCanvas_PreviewMouseMove;
            MarginGuidesCanvas.PreviewMouseLeftButtonUp += MarginGuidesCanvas_PreviewMouseLeftButtonUp;
            MarginBadgeLeft.Child = MarginBadgeLeftText;
            MarginBadgeRight.Child = MarginBadgeRightText;
            MarginBadgeTop.Child = MarginBadgeTopText;
            MarginBadgeBottom.Child = MarginBadgeBottomText;
            AddChildren(MarginGuidesCanvas,
                MarginShadingPath,
                MarginGuideLeft, MarginGuideRight, MarginGuideTop, MarginGuideBottom,
                MarginBadgeLeft, MarginBadgeRight, MarginBadgeTop, MarginBadgeBottom);

            // Layers
            LayersCanvas.PreviewMouseLeftButtonDown += LayersCanvas_PreviewMouseLeftButtonDown;
            LayersCanvas.PreviewMouseMove += LayersCanvas_PreviewMouseMove;
            LayersCanvas.PreviewMouseLeftButtonUp += LayersCanvas_PreviewMouseLeftButtonUp;
            LayersCanvas.PreviewKeyDown += LayersCanvas_PreviewKeyDown;
            LayerMoveHandle.PreviewMouseLeftButtonDown += LayerMoveHandle_PreviewMouseLeftButtonDown;
            foreach (var handle in new[]
            {
                LayerHandleTL, LayerHandleTR, LayerHandleBL, LayerHandleBR,
                LayerHandleTop, LayerHandleBottom, LayerHandleLeft, LayerHandleRight
            })
            {
                handle.PreviewMouseLeftButtonDown += LayerResizeHandle_PreviewMouseLeftButtonDown;
            }
            LayerRotateHandle.PreviewMouseLeftButtonDown += LayerRotateHandle_PreviewMouseLeftButtonDown;
            LayerInfoBadge.Child = LayerInfoBadgeText;
            AddChildren(LayerTransformCanvas,
                LayerBBoxRect, LayerMoveHandle,
                LayerHandleTL, LayerHandleTR, LayerHandleBL, LayerHandleBR,
                LayerHandleTop, LayerHandleBottom, LayerHandleLeft, LayerHandleRight,
                LayerRotateStem, LayerRotateHandle, LayerInfoBadge);
            AddChildren(LayersCanvas, LayersVisualContainer, LayerTransformCanvas);

            // Crop
            CropCanvas.PreviewMouseLeftButtonDown += CropCanvas_PreviewMouseLeftButtonDown;
            CropCanvas.PreviewMouseMove += CropCanvas_PreviewMouseMove;
            CropCanvas.PreviewMouseLeftButtonUp += CropCanvas_PreviewMouseLeftButtonUp;
            CropDimensionsBadge.Child = CropDimensionsBadgeText;
            AddChildren(CropCanvas,
                CropExpandedMarginPath, CropMaskPath, CropBoxRect,
                CropGridH1, CropGridH2, CropGridV1, CropGridV2,
                HandleTopLeft, HandleTopRight, HandleBottomLeft, HandleBottomRight,
                HandleTop, HandleBottom, HandleLeft, HandleRight,
                CropDimensionsBadge);

            // Erase
            EraseCanvas.PreviewMouseLeftButtonDown += EraseCanvas_PreviewMouseLeftButtonDown;
            EraseCanvas.PreviewMouseMove += EraseCanvas_PreviewMouseMove;
            EraseCanvas.PreviewMouseLeftButtonUp += EraseCanvas_PreviewMouseLeftButtonUp;
            EraseCanvas.MouseEnter += EraseCanvas_MouseEnter;
            EraseCanvas.MouseLeave += EraseCanvas_MouseLeave;
            AddChildren(EraseCanvas, EraseStrokesContainer, EraseRectMarquee, BrushCursorCircle);

            // Split
            SplitCanvas.PreviewMouseLeftButtonDown += SplitCanvas_PreviewMouseLeftButtonDown;
            SplitCanvas.PreviewMouseMove += SplitCanvas_PreviewMouseMove;
            SplitCanvas.PreviewMouseLeftButtonUp += SplitCanvas_PreviewMouseLeftButtonUp;
            SplitDragHandle.Child = SplitHandleIcon;
            SplitPart1Badge.Child = SplitPart1BadgeText;
            SplitPart2Badge.Child = SplitPart2BadgeText;
            AddChildren(SplitCanvas,
                SplitPart1Mask, SplitPart2Mask, SplitLine, SplitDragHandle,
                SplitPart1Badge, SplitPart2Badge);

            // Selector
            SelectorCanvas.PreviewMouseLeftButtonDown += SelectorCanvas_PreviewMouseLeftButtonDown;
            SelectorCanvas.PreviewMouseMove += SelectorCanvas_PreviewMouseMove;
            SelectorCanvas.PreviewMouseLeftButtonUp += SelectorCanvas_PreviewMouseLeftButtonUp;
            SelectorDimensionsBadge.Child = SelectorDimensionsBadgeText;
            AddChildren(SelectorCanvas,
                SelectorMaskPath, SelectorBoxRect,
                SelHandleTopLeft, SelHandleTopRight, SelHandleBottomLeft, SelHandleBottomRight,
                SelHandleTop, SelHandleBottom, SelHandleLeft, SelHandleRight,
                SelectorDimensionsBadge);

            AddChildren(ImageWrapperGrid,
                ViewerRotateAnimationHost, MarginGuidesCanvas, LayersCanvas,
                MetadataVisualCanvas, CropCanvas, EraseCanvas, SplitCanvas, SelectorCanvas);

            var companionPage = new Border { Child = CompanionImage };
            companionPage.PreviewMouseLeftButtonDown += CompanionPage_PreviewMouseLeftButtonDown;

            var pagesPanel = new StackPanel { Orientation = Orientation.Horizontal };
            AddChildren(pagesPanel, ImageWrapperGrid, companionPage);
            SingleAndTwoPagesContainer.Children.Add(pagesPanel);

            var continuousFlowPages = new ItemsControl { ItemTemplate = ContinuousFlowPageCardTemplate() };
            continuousFlowPages.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("SelectedDocumentPages"));
            ContinuousFlowContainer.Children.Add(continuousFlowPages);

            var viewerContent = new Grid();
            AddChildren(viewerContent, SingleAndTwoPagesContainer, ContinuousFlowContainer);
            ImageScrollViewer.Content = viewerContent;

            var viewerGrid = new Grid();
            viewerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            viewerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            viewerGrid.RowDefinitions.Add(new RowDefinition());
            viewerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            viewerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetRow(viewerToolbar, 0);
            Grid.SetColumnSpan(viewerToolbar, 2);
            Grid.SetRow(CornerUnitButton, 1);
            Grid.SetColumn(CornerUnitButton, 0);
            Grid.SetRow(TopRuler, 1);
            Grid.SetColumn(TopRuler, 1);
            Grid.SetRow(LeftRuler, 2);
            Grid.SetColumn(LeftRuler, 0);
            Grid.SetRow(ImageScrollViewer, 2);
            Grid.SetColumn(ImageScrollViewer, 1);
            AddChildren(viewerGrid, viewerToolbar, CornerUnitButton, TopRuler, LeftRuler, ImageScrollViewer);
            Grid.SetRow(viewerGrid, 1);
            Grid.SetColumn(viewerGrid, 2);

            // OCR drawer over the right side of the viewer
            var ocrDrawer = new OcrDataDrawerControl { Width = 380, HorizontalAlignment = HorizontalAlignment.Right };
            ocrDrawer.SetBinding(VisibilityProperty, new Binding("IsOcrDrawerOpen") { Converter = new BooleanToVisibilityConverter() });
            Grid.SetRow(ocrDrawer, 1);
            Grid.SetColumn(ocrDrawer, 2);

            // Tool palette
            ToolPaletteScrollViewer.ScrollChanged += ToolPaletteScrollViewer_ScrollChanged;
            ToolPaletteScrollViewer.PreviewMouseWheel += ToolPaletteScrollViewer_PreviewMouseWheel;
            FillFlyout(ProcessImagePopup, CloseFlyoutButtons(4));
            FillFlyout(AutoToolsPopup, CloseFlyoutButtons(5));
            FillFlyout(ExpandCanvasPopup, CloseFlyoutButtons(4));
            FillFlyout(MarginRulerPopup, CloseFlyoutButtons(1));
            FillFlyout(SplitToolPopup, CloseFlyoutButtons(3));
            FillFlyout(BrightnessContrastPopup, CloseFlyoutButtons(2));
            FillFlyout(DenoiseSharpenPopup, CloseFlyoutButtons(3));
            FillFlyout(CleanPopup, CloseFlyoutButtons(4));
            FillFlyout(AdvancedToolsPopup, CloseFlyoutButtons(11));
            FillFlyout(ProfilePopup,
                CreateButton(CloseFlyout_Click),
                CreateButton(CloseFlyout_Click),
                NewProfileNameTextBox,
                CreateButton(CloseFlyout_Click));

            var toolPalette = new StackPanel();
            AddChildren(toolPalette,
                ProcessImageToggle, ProcessImagePopup,
                AutoToolsToggle, AutoToolsPopup,
                ExpandCanvasToggle, ExpandCanvasPopup,
                MarginRulerToggle, MarginRulerPopup,
                SplitToolToggle, SplitToolPopup,
                BrightnessContrastToggle, BrightnessContrastPopup,
                DenoiseSharpenToggle, DenoiseSharpenPopup,
                CleanToggle, CleanPopup,
                AdvancedToolsToggle, AdvancedToolsPopup,
                ProfileToggle, ProfilePopup);
            ToolPaletteScrollViewer.Content = toolPalette;
            Grid.SetRow(ToolPaletteScrollViewer, 1);
            Grid.SetColumn(ToolPaletteScrollViewer, 3);

            // Thumbnail strip
            ToggleThumbnailStripButton.Content = ToggleThumbnailIcon;
            ToggleThumbnailStripButton.Click += ToggleThumbnailStrip_Click;
            ThumbnailsListBox.SelectionChanged += ThumbnailsListBox_SelectionChanged;
            ThumbnailsListBox.PreviewMouseWheel += ThumbnailsListBox_PreviewMouseWheel;
            ThumbnailsListBox.DragOver += ThumbnailsListBox_DragOver;
            ThumbnailsListBox.DragLeave += ThumbnailsListBox_DragLeave;
            ThumbnailsListBox.Drop += ThumbnailsListBox_Drop;
            ThumbnailsListBox.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("SelectedDocumentPages"));
            ThumbnailsListBox.SetBinding(Selector.SelectedItemProperty, new Binding("SelectedPage") { Mode = BindingMode.TwoWay });
            ThumbnailsListBox.ItemTemplate = ThumbnailItemTemplate();
            ThumbnailsListBox.ItemContainerStyle = ContainerStyle(typeof(ListBoxItem),
                (PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(ThumbnailItem_PreviewMouseLeftButtonDown)),
                (PreviewMouseMoveEvent, new MouseEventHandler(ThumbnailItem_PreviewMouseMove)),
                (PreviewMouseRightButtonDownEvent, new MouseButtonEventHandler(ThumbnailItem_PreviewMouseRightButtonDown)));
            ThumbnailStripBorder.Child = ThumbnailsListBox;

            var thumbnailPanel = new DockPanel();
            DockPanel.SetDock(ToggleThumbnailStripButton, Dock.Top);
            AddChildren(thumbnailPanel, ToggleThumbnailStripButton, ThumbnailStripBorder);
            Grid.SetRow(thumbnailPanel, 2);
            Grid.SetColumnSpan(thumbnailPanel, 4);

            // Quick create dialog
            var quickCreateDialog = new Grid { Visibility = Visibility.Collapsed };
            quickCreateDialog.IsVisibleChanged += QuickCreateDialog_IsVisibleChanged;
            quickCreateDialog.PreviewKeyDown += QuickCreateDialog_PreviewKeyDown;
            var quickCreateFields = new StackPanel();
            AddChildren(quickCreateFields, QuickCreateProjectNameTextBox, QuickCreateBatchCodeTextBox);
            quickCreateDialog.Children.Add(quickCreateFields);
            Grid.SetRowSpan(quickCreateDialog, 3);
            Grid.SetColumnSpan(quickCreateDialog, 4);

            // Shortcut overlay
            var shortcutOverlay = new Grid { Visibility = Visibility.Collapsed };
            shortcutOverlay.MouseDown += ShortcutOverlay_MouseDown;
            shortcutOverlay.Children.Add(CreateButton(ShortcutOverlayClose_Click));
            Grid.SetRowSpan(shortcutOverlay, 3);
            Grid.SetColumnSpan(shortcutOverlay, 4);

            AddChildren(root,
                HeaderCommandBar, DocumentTreePanelBorder, LeftGridSplitter,
                viewerGrid, ocrDrawer, ToolPaletteScrollViewer, thumbnailPanel,
                quickCreateDialog, shortcutOverlay);

            Content = root;
        }

        private static Style ContainerStyle(System.Type itemType, params (RoutedEvent Event, System.Delegate Handler)[] handlers)
        {
            var style = new Style(itemType);
            foreach (var (routedEvent, handler) in handlers)
            {
                style.Setters.Add(new EventSetter(routedEvent, handler));
            }
            return style;
        }

        private DataTemplate NamingTokenChipTemplate()
        {
            var chip = new FrameworkElementFactory(typeof(Button));
            chip.SetBinding(ContentControl.ContentProperty, new Binding("Token"));
            chip.SetBinding(FrameworkElement.TagProperty, new Binding("Token"));
            chip.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(NamingTokenChip_Click));
            return new DataTemplate { VisualTree = chip };
        }

        private DataTemplate DocumentNodeTemplate()
        {
            var pageCheckBox = new FrameworkElementFactory(typeof(CheckBox));
            pageCheckBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsSelectedForProcessing"));
            pageCheckBox.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(PageCheckBox_Click));
            var pageName = new FrameworkElementFactory(typeof(TextBlock));
            pageName.SetBinding(TextBlock.TextProperty, new Binding("DisplayName"));
            var pageRow = new FrameworkElementFactory(typeof(StackPanel));
            pageRow.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            pageRow.AppendChild(pageCheckBox);
            pageRow.AppendChild(pageName);

            var documentTitle = new FrameworkElementFactory(typeof(TextBlock));
            documentTitle.SetBinding(TextBlock.TextProperty, new Binding("Document.Title"));
            return new HierarchicalDataTemplate
            {
                ItemsSource = new Binding("Pages"),
                VisualTree = documentTitle,
                ItemTemplate = new DataTemplate { VisualTree = pageRow }
            };
        }

        private DataTemplate ThumbnailItemTemplate()
        {
            var image = new FrameworkElementFactory(typeof(Image));
            image.SetBinding(Image.SourceProperty, new Binding("ThumbnailImage"));
            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetBinding(TextBlock.TextProperty, new Binding("DisplayName"));
            name.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(ThumbNameTextBlock_MouseLeftButtonDown));
            var editor = new FrameworkElementFactory(typeof(TextBox));
            editor.SetBinding(TextBox.TextProperty, new Binding("EditableName") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            editor.SetBinding(VisibilityProperty, new Binding("IsRenaming") { Converter = new BooleanToVisibilityConverter() });
            editor.AddHandler(KeyDownEvent, new KeyEventHandler(ThumbNameEditor_KeyDown));
            editor.AddHandler(LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(ThumbNameEditor_LostKeyboardFocus));
            editor.AddHandler(LoadedEvent, new RoutedEventHandler((sender, _) =>
            {
                var box = (TextBox)sender;
                box.IsVisibleChanged -= ThumbNameEditor_IsVisibleChanged;
                box.IsVisibleChanged += ThumbNameEditor_IsVisibleChanged;
            }));
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.AppendChild(image);
            panel.AppendChild(name);
            panel.AppendChild(editor);
            return new DataTemplate { VisualTree = panel };
        }

        private DataTemplate ContinuousFlowPageCardTemplate()
        {
            var image = new FrameworkElementFactory(typeof(Image));
            image.SetBinding(Image.SourceProperty, new Binding("ThumbnailImage"));
            var card = new FrameworkElementFactory(typeof(Border));
            card.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(ContinuousFlowPageCard_PreviewMouseLeftButtonDown));
            card.AppendChild(image);
            return new DataTemplate { VisualTree = card };
        }

        private Wpf.Ui.Controls.Button CreateButton(RoutedEventHandler click)
        {
            var button = new Wpf.Ui.Controls.Button();
            button.Click += click;
            return button;
        }

        private UIElement[] CloseFlyoutButtons(int count)
        {
            return Enumerable.Range(0, count)
                .Select(_ => (UIElement)CreateButton(CloseFlyout_Click))
                .ToArray();
        }

        private static void FillFlyout(Popup popup, params UIElement[] items)
        {
            var panel = new StackPanel();
            AddChildren(panel, items);
            popup.Child = panel;
        }

        private static void AddChildren(Panel panel, params UIElement[] children)
        {
            foreach (var child in children)
            {
                panel.Children.Add(child);
            }
        }
    }
}
