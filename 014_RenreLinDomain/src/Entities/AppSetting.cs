/*
 * Entity holding one application setting as a key with optional value, description and category.
 */
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class AppSetting : BaseEntity
{
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
}
