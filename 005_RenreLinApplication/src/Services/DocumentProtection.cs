/*
 * Combinable bit flags, each a distinct power of two; None means no bit is set.
 */
namespace RenreLin.Application.Services;

[Flags]
public enum DocumentProtection
{
    None = 0,
    Metadata = 1 << 0,
    QcActivity = 1 << 1,
    Versions = 1 << 2,
    Signatures = 1 << 3,
    Lock = 1 << 4,
    Repository = 1 << 5,
    OperatorRenamed = 1 << 6
}
