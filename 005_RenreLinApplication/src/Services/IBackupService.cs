using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json.Serialization;

namespace RenreLin.Application.Services;

/// <summary>
/// 备份服务接口
/// </summary>
public interface IBackupService
{
    /// <summary>
    /// 备份事件
    /// </summary>
    event EventHandler<BackupProgressEventArgs>? BackupProgress;

    /// <summary>
    /// 执行完整备份
    /// </summary>
    /// <param name="options">备份选项</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>备份结果</returns>
    Task<BackupResult> BackupAsync(BackupOptions options, CancellationToken cancellationToken = default);

    /// <summary>
    /// 从备份文件还原
    /// </summary>
    /// <param name="backupFilePath">备份文件路径</param>
    /// <param name="options">还原选项</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>还原结果</returns>
    Task<RestoreResult> RestoreAsync(string backupFilePath, RestoreOptions options, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取备份文件信息（不解压完整内容）
    /// </summary>
    /// <param name="backupFilePath">备份文件路径</param>
    /// <returns>备份清单</returns>
    Task<BackupManifest?> GetBackupInfoAsync(string backupFilePath);

    /// <summary>
    /// 自动备份
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>备份结果</returns>
    Task<BackupResult> AutoBackupAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 检查是否需要自动备份
    /// </summary>
    /// <returns>是否需要备份</returns>
    Task<bool> NeedsAutoBackupAsync();
}

/// <summary>
/// 备份选项
/// </summary>
public record BackupOptions
{
    /// <summary>
    /// 备份类型
    /// </summary>
    public BackupType BackupType { get; init; }

    /// <summary>
    /// 选择的项目ID列表（为空则备份全部）
    /// </summary>
    public List<Guid> SelectedProjectIds { get; init; } = new();

    /// <summary>
    /// 是否包含处理后的图片
    /// </summary>
    public bool IncludeProcessedImages { get; init; } = true;

    /// <summary>
    /// 是否包含缩略图
    /// </summary>
    public bool IncludeThumbnails { get; init; } = true;

    /// <summary>
    /// 压缩级别
    /// </summary>
    public CompressionLevel CompressionLevel { get; init; } = CompressionLevel.Optimal;

    /// <summary>
    /// 加密密码（可选）
    /// </summary>
    public string? EncryptionPassword { get; init; }
}

/// <summary>
/// 自动备份设置
/// </summary>
public record AutoBackupSettings
{
    /// <summary>
    /// 是否启用自动备份
    /// </summary>
    public bool Enabled { get; init; } = false;

    /// <summary>
    /// 备份间隔（小时）
    /// </summary>
    public int IntervalHours { get; init; } = 24;

    /// <summary>
    /// 保留的最大备份数量
    /// </summary>
    public int MaxBackupCount { get; init; } = 5;

    /// <summary>
    /// 备份存储路径
    /// </summary>
    public string BackupPath { get; init; } = string.Empty;

    /// <summary>
    /// 备份类型
    /// </summary>
    public BackupType BackupType { get; init; }
}

/// <summary>
/// 备份项目信息
/// </summary>
public record BackupProjectInfo
{
    /// <summary>
    /// 项目ID
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// 项目编码
    /// </summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>
    /// 项目名称
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// 批次数量
    /// </summary>
    public int BatchCount { get; init; }

    /// <summary>
    /// 存储路径
    /// </summary>
    public string StoragePath { get; init; } = string.Empty;
}

/// <summary>
/// 备份清单
/// </summary>
public record BackupManifest
{
    /// <summary>
    /// 备份版本
    /// </summary>
    public string Version { get; init; } = "1.0";

    /// <summary>
    /// 应用程序版本
    /// </summary>
    public string AppVersion { get; init; } = string.Empty;

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// 创建者机器名
    /// </summary>
    public string MachineName { get; init; } = string.Empty;

    /// <summary>
    /// 备份类型
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public BackupType BackupType { get; init; }

    /// <summary>
    /// 是否包含数据库
    /// </summary>
    public bool IncludesDatabase { get; init; }

    /// <summary>
    /// 是否包含图片文件
    /// </summary>
    public bool IncludesFiles { get; init; }

    /// <summary>
    /// 是否包含应用设置
    /// </summary>
    public bool IncludesSettings { get; init; }

    /// <summary>
    /// 是否加密
    /// </summary>
    public bool IsEncrypted { get; init; }

    /// <summary>
    /// 备份的项目列表
    /// </summary>
    public List<BackupProjectInfo> Projects { get; init; } = new();

    /// <summary>
    /// 文件总数
    /// </summary>
    public int TotalFiles { get; init; }

    /// <summary>
    /// 总大小（字节）
    /// </summary>
    public long TotalSizeBytes { get; init; }

    /// <summary>
    /// 校验和
    /// </summary>
    public string Checksum { get; init; } = string.Empty;

    /// <summary>
    /// 总大小（可读格式）
    /// </summary>
    [JsonIgnore]
    public string TotalSizeFormatted => FormatBytes(TotalSizeBytes);

    /// <summary>
    /// Formats with binary (1024-based) units and the current culture's decimal separator. For
    /// example, 1536 gives "1.5 KB" and 5368709120 gives "5.00 GB". The only caller is
    /// TotalSizeFormatted, which is marked JsonIgnore, so this text is recomputed on each read and
    /// never written into the manifest.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        // Negative values also land here and print unchanged, e.g. "-5 B".
        if (bytes < 1024) return $"{bytes} B";
        // F1 rounds, so a value just under a threshold can show the next unit's number. For
        // example, 1048575 bytes stays in this branch and prints "1024.0 KB".
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        // The product 1024 * 1024 * 1024 is computed as an int (2^30, 1073741824), which still
        // fits below int.MaxValue, so the comparison with the long stays correct. Adding another
        // factor of 1024 here would overflow int before the comparison.
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        // GB is the largest unit, so sizes of a terabyte or more print as large GB values, e.g.
        // 2199023255552 bytes gives "2048.00 GB". This is the only branch with two decimals.
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }
}

/// <summary>
/// 备份结果
/// </summary>
public record BackupResult
{
    /// <summary>
    /// 是否成功
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// 备份文件路径
    /// </summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>
    /// 备份清单
    /// </summary>
    public BackupManifest? Manifest { get; init; }

    /// <summary>
    /// 错误消息
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// 备份耗时
    /// </summary>
    public TimeSpan Duration { get; init; }

    /// <summary>
    /// 是否跳过（自动备份且不需要备份）
    /// </summary>
    public bool Skipped { get; init; }
}
