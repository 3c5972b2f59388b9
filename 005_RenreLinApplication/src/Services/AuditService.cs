/*
 * Writes audit entries to the database through the shared AppDbContext and mirrors each one to the
 * application logger. Before anything is stored, LogAsync masks credential-like content: free text
 * goes through RedactSecrets, and structured additionalData is turned into a JSON tree, walked by
 * RedactJsonNode, then written back as a compact string. Both steps must run before the entity is
 * built, so no unmasked value reaches the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;
using System.Text.RegularExpressions;

namespace RenreLin.Application.Services;

public class AuditService : IAuditService
{
    private readonly AppDbContext _context;
    private readonly ILogger<AuditService> _logger;

    /// <summary>
    /// Matches anywhere inside a JSON property name, ignoring case, so names such as "accessToken"
    /// or "userPin" are fully masked.
    /// </summary>
    private static readonly Regex SecretKeyRegex = new Regex("(password|secret|key|token|apiKey|hmac|auth|credential|pin)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches a secret-like word, optional spaces, ':' or '=', then either a quoted value or a run
    /// up to whitespace, ',' or ';'.
    /// </summary>
    private static readonly Regex TextSecretRegex = new Regex(@"(?i)(password|secret|key|token|apikey|hmac|pwd)\s*[:=]\s*(?:['""](?<val>[^'""]*)['""]|(?<val>[^\s,;]+))", RegexOptions.Compiled);

    public AuditService(AppDbContext context, ILogger<AuditService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<ActivityLog> LogAsync(string category, string action, string? description = null, 
        Guid? entityId = null, string? entityType = null, object? additionalData = null, 
        string level = "Info", string? actor = null, string? ipAddress = null, string? userRole = null, string? deviceName = null, CancellationToken ct = default)
    {
        // Redact sensitive info from description
        var safeDescription = description != null ? RedactSecrets(description) : null;

        // Serialize and redact additionalData
        string? safeData = null;
        // A null additionalData leaves Data null.
        if (additionalData != null)
        {
            try
            {
                var node = JsonSerializer.SerializeToNode(additionalData);
                if (node != null)
                {
                    RedactJsonNode(node);
                    // UnsafeRelaxedJsonEscaping leaves non-ASCII text, such as the Vietnamese in
                    // messages, unescaped in the stored JSON.
                    safeData = node.ToJsonString(new JsonSerializerOptions 
                    { 
                        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                        WriteIndented = false 
                    });
                }
            }
            catch (Exception ex)
            {
                // Serialization failure is logged rather than rethrown, so the audit entry is
                // still saved. An anonymous object's ToString gives "{ password = x }", which
                // becomes "{ password=***REDACTED*** }".
                _logger.LogWarning(ex, "Không thể serialize additionalData cho AuditLog");
                // Fallback to basic string with redaction
                safeData = RedactSecrets(additionalData.ToString() ?? "");
            }
        }

        var log = new ActivityLog
        {
            Id = Guid.NewGuid(),
            Category = category,
            Action = action,
            Description = safeDescription,
            EntityId = entityId,
            EntityType = entityType,
            Data = safeData,
            Level = level,
            UserId = actor,
            UserName = actor, // Fallback
            UserRole = userRole,
            IpAddress = ipAddress,
            DeviceName = deviceName,
            CreatedAt = DateTime.UtcNow
        };

        _context.ActivityLogs.Add(log);
        // If saving throws, the method exits before the logger call, so no log line appears for an
        // entry that was not stored.
        await _context.SaveChangesAsync(ct);

        _logger.LogInformation(
            "AuditLog: [{Category}] {Action} for {EntityType}:{EntityId} by {Actor} ({Role}) at {IP}/{Device}", 
            category, action, entityType, entityId, actor ?? "Unknown", userRole ?? "Default", ipAddress ?? "Local", deviceName ?? "Local");

        return log;
    }

    public string RedactSecrets(string input)
    {
        // Null, empty or whitespace-only input is returned unchanged.
        if (string.IsNullOrWhiteSpace(input)) return input;
        // The whole match, value and any quotes included, is replaced, and the separator becomes
        // '='. For example, "pwd: 'abc'" becomes "pwd=***REDACTED***".
        return TextSecretRegex.Replace(input, "$1=***REDACTED***");
    }

    private static void RedactJsonNode(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            // The keys are copied first so that values can be replaced while looping.
            var keys = new List<string>(obj.Select(kv => kv.Key));
            foreach (var key in keys)
            {
                if (SecretKeyRegex.IsMatch(key))
                {
                    obj[key] = "***REDACTED***";
                }
                else if (key.Equals("ConnectionString", StringComparison.OrdinalIgnoreCase))
                {
                    // Only a string value is rewritten, leaving a non-string value untouched.
                    if (obj[key] is JsonValue val && val.TryGetValue<string>(out var connStr))
                    {
                        obj[key] = TextSecretRegex.Replace(connStr, "$1=***REDACTED***");
                    }
                }
                else
                {
                    // A null property value falls through both type checks in the recursive call
                    // and is left as is.
                    RedactJsonNode(obj[key]!);
                }
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (var child in arr)
            {
                RedactJsonNode(child!);
            }
        }
    }
}
