using System.IO.Compression;
using Microsoft.Extensions.Logging;

namespace RenreLin.Application.Services;

public sealed class PaddlePackageResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;

    public static PaddlePackageResult Ok(string message) => new() { Success = true, Message = message };
    public static PaddlePackageResult Fail(string message) => new() { Success = false, Message = message };
}
