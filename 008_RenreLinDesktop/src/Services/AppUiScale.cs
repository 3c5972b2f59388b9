/*
 * Three UI scale choices, Small to Large, valued 0 to 2.
 */
using System.Windows;

namespace RenreLin.Services
{
    public enum AppUiScale
    {
        Small,
        Medium,
        Large
    }
}
