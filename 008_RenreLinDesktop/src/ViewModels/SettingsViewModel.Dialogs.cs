/*
 * Tracks whether the app lock dialog is open through the generated IsAppLockDialogOpen property,
 * and provides a private helper that closes it.
 */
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
using RenreLin.Signing;
using RenreLin.Signing.Abstractions;
using RenreLin.Scanner.Abstractions;
using Velopack;
using Velopack.Sources;
namespace RenreLin.ViewModels;

public partial class SettingsViewModel
{
    // ── Dialog helpers ───────────────────────────────────────────────────

    [ObservableProperty]
    private bool _isAppLockDialogOpen;

    /// <summary>
    /// It sets the generated property rather than the field, so PropertyChanged is raised and a
    /// bound dialog can hide.
    /// </summary>
    private void CloseAppLockDialog()
    {
        IsAppLockDialogOpen = false;
    }
}
