using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Application.Services;
using RenreLin.Domain.Enums;

namespace RenreLin.ViewModels;

/// <summary>
/// Relative item for project storage folder management. Phân biệt rõ dự án active
/// (không cho xóa) với inactive / orphan / deleted (cho phép xóa khi chưa sign).
/// </summary>
public partial class ProjectStorageFolderItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// The toolkit generates an IsSelected property that raises PropertyChanged; it is the only
    /// mutable state in this item.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Arguments are stored unchecked; a null ProjectStatus with Kind Inactive gets the orphan
    /// label and the slate badge.
    /// </summary>
    public ProjectStorageFolderItem(
        ProjectStorageFolderKind kind,
        Guid? projectId,
        string? projectCode,
        string? projectName,
        string storagePath,
        DateTime? deletedAt,
        long totalSizeBytes,
        int fileCount,
        ProjectStatus? projectStatus = null)
    {
        Kind = kind;
        ProjectId = projectId;
        ProjectCode = projectCode;
        ProjectName = projectName;
        StoragePath = storagePath;
        DeletedAt = deletedAt;
        TotalSizeBytes = totalSizeBytes;
        FileCount = fileCount;
        ProjectStatus = projectStatus;
    }

    /// <summary>Loại thư mục.</summary>
    public ProjectStorageFolderKind Kind { get; }

    /// <summary>Project ID (null nếu không thuộc dự án nào).</summary>
    public Guid? ProjectId { get; }

    /// <summary>Mã dự án (null nếu là folder mồ côi).</summary>
    public string? ProjectCode { get; }

    /// <summary>Tên dự án (null nếu là folder mồ côi).</summary>
    public string? ProjectName { get; }

    /// <summary>Đường dẫn thư mục lưu trữ tương đối.</summary>
    public string StoragePath { get; }

    /// <summary>Thời điểm xóa — chỉ có giá trị khi Kind = Deleted.</summary>
    public DateTime? DeletedAt { get; }

    /// <summary>Dung lượng thư mục (bytes).</summary>
    public long TotalSizeBytes { get; }

    /// <summary>Số file trong thư mục.</summary>
    public int FileCount { get; }

    /// <summary>Trạng thái dự án — chỉ có giá trị khi Kind = Inactive.</summary>
    public ProjectStatus? ProjectStatus { get; }

    /// <summary>Có cho phép xóa không — chỉ folder thuộc Active project là bị khóa.</summary>
    public bool IsDeletable => Kind != ProjectStorageFolderKind.Active;

    /// <summary>Tên hiển thị chính.</summary>
    public string DisplayName
    {
        get
        {
            // Falls back from name to code to the last segment of StoragePath; whitespace-only
            // values count as missing.
            if (string.IsNullOrWhiteSpace(ProjectName))
            {
                // GetFileName returns an empty string when StoragePath ends with a directory
                // separator.
                return string.IsNullOrWhiteSpace(ProjectCode) ? Path.GetFileName(StoragePath) : ProjectCode;
            }
            return ProjectName;
        }
    }

    /// <summary>Dung lượng hiển thị — KB/MB/GB.</summary>
    public string TotalSizeFormatted => FormatBytes(TotalSizeBytes);

    /// <summary>Thời điểm xóa định dạng — chỉ có giá trị khi Kind = Deleted.</summary>
    public string DeletedAtFormatted => DeletedAt?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? string.Empty;

    /// <summary>Nhãn trạng thái — hiển thị trên badge.</summary>
    public string StatusLabel => Kind switch
    {
        ProjectStorageFolderKind.Active => LocalizationService.Instance["Settings.StorageStatusActive"],
        ProjectStorageFolderKind.Inactive when ProjectStatus != null => LocalizationService.Instance.GetEnumText(ProjectStatus.Value),
        ProjectStorageFolderKind.Deleted => LocalizationService.Instance["Settings.StorageStatusDeleted"],
        _ => LocalizationService.Instance["Settings.StorageStatusOrphan"],
    };

    /// <summary>Màu badge tương ứng với trạng thái dự án (dùng hex code cứng vì XAML không hỗ trợ CSS var()).</summary>
    public string StatusColor => Kind switch
    {
        ProjectStorageFolderKind.Active => "#10B981", // green
        ProjectStorageFolderKind.Inactive => ProjectStatus switch
        {
            RenreLin.Domain.Enums.ProjectStatus.Unsigned => "#F59E0B", // amber
            RenreLin.Domain.Enums.ProjectStatus.Partial => "#3B82F6", // blue
            RenreLin.Domain.Enums.ProjectStatus.Fully => "#8B5CF6", // purple
            _ => "#64748B", // slate — fallback
        },
        ProjectStorageFolderKind.Deleted => "#F59E0B", // amber
        _ => "#A855F7", // purple — mồ côi
    };

    /// <summary>Re-fire StatusLabel PropertyChanged để ép binding UI re-evaluate sau khi ngôn ngữ đổi.</summary>
    public void RefreshLocalization() => OnPropertyChanged(nameof(StatusLabel));

    /// <summary>
    /// Divides by 1024 per step up to TB; e.g. 1536 gives "1.50 KB" and 5242880 gives "5.00 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        // Zero and negative sizes both show as "0 B", so the loop only sees positive values.
        if (bytes <= 0) return "0 B";
        string[] suffix = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        double dblBytes = bytes;
        // The index cap keeps sizes of 1024 TB or more in TB, e.g. "2048.00 TB", so the suffix
        // array is never overrun.
        while (dblBytes >= 1024 && i < suffix.Length - 1)
        {
            i++;
            dblBytes /= 1024;
        }
        // F2 follows the current culture, so the decimal separator may be a comma.
        return $"{dblBytes:F2} {suffix[i]}";
    }
}
