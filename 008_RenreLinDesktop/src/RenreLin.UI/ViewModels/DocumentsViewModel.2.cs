using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Persistence;
using RenreLin.Signing.Abstractions;

namespace RenreLin.ViewModels;

public partial class DocumentsViewModel : ObservableObject, IDisposable
{
    private static readonly HashSet<string> SafeExternalDocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf",
        ".docx",
        ".doc",
        ".xlsx",
        ".xls",
        ".json",
        ".tif",
        ".tiff",
        ".png",
        ".jpg",
        ".jpeg"
    };

    public class QuickFilterItem
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
    }

}
