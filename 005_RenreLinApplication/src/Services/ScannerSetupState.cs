/*
 * Two setup states; Ready is zero, so an unset value reads as Ready.
 */
namespace RenreLin.Application.Services;

public enum ScannerSetupState
{
    Ready,
    NoDevice
}
