/*
 * Supplies navigation pages to WPF UI by asking the dependency injection container for an instance
 * of each requested page type.
 */
using Wpf.Ui.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace RenreLin;

public class ServiceProviderPageProvider : INavigationViewPageProvider
{
    private readonly IServiceProvider _serviceProvider;

    public ServiceProviderPageProvider(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public object GetPage(Type pageType)
    {
        // An unregistered page type yields null here; the null-forgiving operator only silences
        // the compiler warning.
        return _serviceProvider.GetService(pageType)!;
    }
}
