/*
 * Builds share links for Facebook, LinkedIn and Telegram by appending the escaped contact website
 * URL as their url query parameter.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Services;


namespace RenreLin.ViewModels;

public partial class SettingsViewModel
{





    private static readonly string ContactFacebookUrl = $"https://www.facebook.com/sharing/share-offsite/?url={ContactWebsiteUrl}";
    private static readonly string ContactLinkedInUrl = $"https://www.linkedin.com/sharing/share-offsite/?url={ContactWebsiteUrl}";
    private static readonly string ContactTelegramUrl = $"https://t.me/share/url?url={ContactWebsiteUrl}";
}
