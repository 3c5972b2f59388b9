/*
 * Records one data subject's consent under a policy version. Purposes are kept as a JSON array
 * string, and withdrawal goes in its own fields, so the record stays in place. GetPurposes and
 * SetPurposes are the only code here that reads or writes PurposesJson.
 */
using System.Text.Json;
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class ConsentRecord : BaseEntity
{
    public string SubjectId { get; set; } = string.Empty;
    public string? SubjectName { get; set; }
    public string PolicyVersion { get; set; } = "1.0.0";
    public string PurposesJson { get; set; } = "[]"; // Serialized List<string> of legal goals
    public bool IsAffirmative { get; set; } = true;
    public DateTime ConsentedAtUtc { get; set; } = DateTime.UtcNow;
    public string? IpAddress { get; set; }
    public string? DeviceName { get; set; }
    public string? RecordedBy { get; set; }
    public bool IsWithdrawn { get; set; } = false;
    public DateTime? WithdrawnAtUtc { get; set; }
    public string? WithdrawalReason { get; set; }
    public string? WithdrawnBy { get; set; }

    /// <summary>
    /// Returns a new list on each call, so edits to it are lost unless passed to SetPurposes. Blank
    /// JSON, malformed or non-array JSON, and the literal null all give an empty list. For example,
    /// ["billing"] gives one item, while {} fails to deserialize and the catch returns an empty
    /// list.
    /// </summary>
    public List<string> GetPurposes()
    {
        if (string.IsNullOrWhiteSpace(PurposesJson)) return new List<string>();
        try { return JsonSerializer.Deserialize<List<string>>(PurposesJson) ?? new List<string>(); }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// Replaces PurposesJson entirely and keeps the order and any duplicates as given.
    /// </summary>
    public void SetPurposes(IEnumerable<string> purposes)
    {
        PurposesJson = JsonSerializer.Serialize(purposes);
    }
}
