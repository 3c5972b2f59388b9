/*
 * Tells bindings that the busy state changed, including whether emergency stop can run.
 */
namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel
{
    private void RefreshBusyState()
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanEmergencyStop));
        EmergencyStopCommand.NotifyCanExecuteChanged();
    }
}
