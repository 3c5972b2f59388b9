using CommunityToolkit.Mvvm.ComponentModel;

namespace RenreLin.ViewModels;

public class JobsViewModel : ObservableObject
{
    public JobsViewModel()
    {
    }
}
