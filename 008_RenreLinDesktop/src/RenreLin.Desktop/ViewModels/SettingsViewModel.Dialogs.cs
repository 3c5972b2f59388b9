using System.Net.Http;
using System.Windows;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RenreLin.Application.Services;
using RenreLin.Domain.Models;
using RenreLin.Infrastructure.Data;
using RenreLin.Infrastructure.Data.Repositories;
using RenreLin.License.Abstractions;
using RenreLin.License.CommercialStorage;
using RenreLin.Signing;
using RenreLin.Signing.Abstractions;
using RenreLin.Scanner.Abstractions;
using Velopack;
using Velopack.Core;
using Velopack.Sources;
using RenreLin.ViewModels.Services;
namespace RenreLin.ViewModels;

public partial class SettingsViewModel
{
    // ── Dialog helpers ───────────────────────────────────────────────────

    private void CloseAppLockDialog()
    {
        IsAppLockDialogOpen = false;
    }
}
