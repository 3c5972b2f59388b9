/*
 * Dialog body for choosing a front page, a back page, a horizontal or other layout, and whether to
 * delete the back page when merging. The caller reads the choices back through the four public
 * properties. The constructor keeps only pages that are not deleted and binds both combo boxes to
 * that one list. It then picks default selections and draws both previews. The selection handlers
 * and the swap button re-render previews through UpdatePagePreview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using RenreLin.ViewModels;

namespace RenreLin.Views.Pages;

public partial class DuplexMergeDialog : UserControl
{
    private readonly List<PageViewModel> _availablePages;

    public PageViewModel? SelectedFrontPage => FrontPageComboBox.SelectedItem as PageViewModel;
    public PageViewModel? SelectedBackPage => BackPageComboBox.SelectedItem as PageViewModel;
    public bool IsHorizontal => RadioHorizontal.IsChecked ?? false;
    public bool DeleteBackPage => DeleteBackPageCheckBox.IsChecked ?? false;

    public DuplexMergeDialog(List<PageViewModel> availablePages, PageViewModel? defaultFront, PageViewModel? defaultBack)
    {
        InitializeComponent();
        // Deleted pages are dropped here. A default page that is not in this filtered list is
        // therefore ignored by the Contains checks below.
        _availablePages = availablePages.Where(p => !p.IsDeleted).ToList();
        
        FrontPageComboBox.ItemsSource = _availablePages;
        BackPageComboBox.ItemsSource = _availablePages;
        
        FrontPageComboBox.DisplayMemberPath = "DisplayName";
        BackPageComboBox.DisplayMemberPath = "DisplayName";

        if (defaultFront != null && _availablePages.Contains(defaultFront))
        {
            FrontPageComboBox.SelectedItem = defaultFront;
        }
        else if (_availablePages.Count > 0)
        {
            FrontPageComboBox.SelectedIndex = 0;
        }

        if (defaultBack != null && _availablePages.Contains(defaultBack))
        {
            BackPageComboBox.SelectedItem = defaultBack;
        }
        else if (_availablePages.Count > 1)
        {
            // Пытаемся выбрать следующую страницу относительно лицевой
            var frontIdx = FrontPageComboBox.SelectedIndex;
            // The back page is the one after the front, wrapping to the start. With 3 pages, a
            // front at index 0 gives a back at 1, and a front at index 2 gives a back at 0.
            BackPageComboBox.SelectedIndex = frontIdx + 1 < _availablePages.Count ? frontIdx + 1 : 0;
        }
        else if (_availablePages.Count > 0)
        {
            // With exactly one page, front and back both select that same page.
            BackPageComboBox.SelectedIndex = 0;
        }

        // With an empty list both selections are null, so the info text shows the "no page
        // selected" message instead of staying blank.
        UpdatePagePreview(FrontPageComboBox.SelectedItem as PageViewModel, FrontPagePreview, FrontPageInfoText);
        UpdatePagePreview(BackPageComboBox.SelectedItem as PageViewModel, BackPagePreview, BackPageInfoText);
    }

    private void FrontPage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePagePreview(FrontPageComboBox.SelectedItem as PageViewModel, FrontPagePreview, FrontPageInfoText);
    }

    private void BackPage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePagePreview(BackPageComboBox.SelectedItem as PageViewModel, BackPagePreview, BackPageInfoText);
    }

    private void SwapPages_Click(object sender, RoutedEventArgs e)
    {
        // The old front is captured before the first assignment overwrites it. Swapping two
        // identical selections changes nothing.
        var oldFront = FrontPageComboBox.SelectedItem;
        FrontPageComboBox.SelectedItem = BackPageComboBox.SelectedItem;
        BackPageComboBox.SelectedItem = oldFront;
    }

    private void UpdatePagePreview(PageViewModel? page, Image previewControl, TextBlock infoControl)
    {
        if (page == null)
        {
            previewControl.Source = null;
            infoControl.Text = RenreLin.Application.Services.LocalizationService.Instance.GetString("DuplexMerge.NoPageSelected");
            return;
        }

        infoControl.Text = RenreLin.Application.Services.LocalizationService.Instance.Format("DuplexMerge.PageInfoFormat", page.PageNumber, page.Width, page.Height);

        // The processed image is previewed when it exists; otherwise the original scan is used.
        string path = page.ProcessedFilePath ?? page.OriginalFilePath;
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the file is not kept open
                // afterwards. Freeze makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Only the width is fixed, so the height is scaled to keep the image's aspect
                // ratio.
                bitmap.DecodePixelWidth = 240; // Оптимизированное превью для быстрого отображения
                bitmap.EndInit();
                bitmap.Freeze();
                previewControl.Source = bitmap;
            }
            catch
            {
                // A file that cannot be decoded leaves the preview empty, while the page info text
                // set above still shows.
                previewControl.Source = null;
            }
        }
        else
        {
            previewControl.Source = null;
        }
    }
}
