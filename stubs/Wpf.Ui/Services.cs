// Stands in for the WPF-UI library (Wpf.Ui): the navigation and content-dialog services and the page provider they use.
using Wpf.Ui.Controls;

namespace Wpf.Ui.Abstractions
{
    public interface INavigationViewPageProvider
    {
        object? GetPage(Type pageType);
    }
}

namespace Wpf.Ui
{
    using Wpf.Ui.Abstractions;

    public interface INavigationService
    {
        bool Navigate(Type pageType);

        void SetNavigationControl(NavigationView navigation);
    }

    public class NavigationService(INavigationViewPageProvider pageProvider) : INavigationService
    {
        private NavigationView? _navigation;

        public void SetNavigationControl(NavigationView navigation)
        {
            _navigation = navigation;
            navigation.PageProvider = pageProvider;
        }

        public bool Navigate(Type pageType) =>
            (_navigation ?? throw new InvalidOperationException("The navigation control was not set.")).Navigate(pageType);
    }

    public interface IContentDialogService
    {
        void SetDialogHost(ContentDialogHost host);

        Task<ContentDialogResult> ShowAsync(ContentDialog dialog, CancellationToken cancellationToken);
    }

    public class ContentDialogService : IContentDialogService
    {
        private ContentDialogHost? _host;

        public void SetDialogHost(ContentDialogHost host) => _host = host;

        public Task<ContentDialogResult> ShowAsync(ContentDialog dialog, CancellationToken cancellationToken) =>
            dialog.ShowAsync(_host ?? throw new InvalidOperationException("The dialog host was not set."), cancellationToken);
    }
}
