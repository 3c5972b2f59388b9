using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RenreLin.Imaging;

/// <summary>
/// Rules for classifying stored pipeline steps and reading them from JSON.
/// </summary>
public static class PipelineStepPolicy
{
    /// <summary>
    /// Matching ignores case, so "rotate" counts as well. Both "ExpandCanvas" and "CanvasExpand"
    /// spellings are accepted.
    /// </summary>
    private static readonly HashSet<string> CumulativeOperationTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Erase", "Rotate", "Crop", "ExpandCanvas", "CanvasExpand", "PadMargins", "Flip",
        "Invert", "Negative", "LayerComposite", "LayerAdjust"
    };

    /// <summary>True = step mutates output image data, not only quality/probe metadata.</summary>
    public static bool IsCumulativeOperation(string? type)
    {
        return !string.IsNullOrEmpty(type) && CumulativeOperationTypes.Contains(type);
    }

    /// <summary>
    /// These names do not overlap the cumulative set, so a step is never both cleanup and manual.
    /// </summary>
    public static bool IsAutoCleanupStep(string? type)
    {
        return !string.IsNullOrEmpty(type)
            && (type.Equals("AutoFix", StringComparison.OrdinalIgnoreCase)
                || type.Equals("AutoCrop", StringComparison.OrdinalIgnoreCase)
                || type.Equals("AutoRotate", StringComparison.OrdinalIgnoreCase)
                || type.Equals("Deskew", StringComparison.OrdinalIgnoreCase)
                || type.Equals("Denoise", StringComparison.OrdinalIgnoreCase)
                || type.Equals("BlankPage", StringComparison.OrdinalIgnoreCase)
                || type.Equals("HolePunch", StringComparison.OrdinalIgnoreCase)
                || type.Equals("Despeckle", StringComparison.OrdinalIgnoreCase)
                || type.Equals("AutoEnhance", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Manual = cumulative op, except a Rotate carrying automatic rotation parameters (Dpi/MinConfidence).
    /// </summary>
    public static bool IsManualOperation(PipelineOperation? step)
    {
        if (step == null || !IsCumulativeOperation(step.Type))
        {
            return false;
        }

        // Only the presence of the Dpi or MinConfidence key is checked, not its value. Such a
        // Rotate is treated as automatic and excluded from manual ops.
        if (step.Type.Equals("Rotate", StringComparison.OrdinalIgnoreCase)
            && (step.Parameters.ContainsKey("Dpi") || step.Parameters.ContainsKey("MinConfidence")))
        {
            return false;
        }

        return true;
    }

    public static List<PipelineOperation> ReadManualSteps(string? stepsJson)
    {
        var result = new List<PipelineOperation>();
        foreach (var step in ReadSteps(stepsJson))
        {
            if (IsManualOperation(step))
            {
                result.Add(step);
            }
        }

        return result;
    }

    /// <summary>Removes auto cleanup steps; returns the position of the last removed step in the remaining list, or -1.</summary>
    public static int RemoveAutoCleanupSteps(List<PipelineOperation> steps)
    {
        if (steps == null)
        {
            return -1;
        }

        var lastIdx = -1;
        var kept = new List<PipelineOperation>(steps.Count);
        foreach (var step in steps)
        {
            // The index records where the removed step sat among the kept steps. For example,
            // [Crop, Deskew, Flip, AutoFix] keeps [Crop, Flip] and returns 2, the slot after Flip.
            if (IsAutoCleanupStep(step.Type))
            {
                lastIdx = kept.Count;
            }
            else
            {
                kept.Add(step);
            }
        }

        // The caller's list is rewritten in place with the kept steps in their original order.
        steps.Clear();
        steps.AddRange(kept);
        return lastIdx;
    }

    /// <summary>Profile steps (cleanup already stripped) + manual ops from current JSON, manual last.</summary>
    public static List<PipelineOperation> ComposeProfileSteps(
        IEnumerable<PipelineOperation> profileSteps,
        string? currentStepsJson)
    {
        // Profile steps come first so the manual ops replay on top of the profile's result.
        var composed = new List<PipelineOperation>(profileSteps);
        composed.AddRange(ReadManualSteps(currentStepsJson));
        return composed;
    }

    /// <summary>
    /// Stable Post-scan cleanup and image-affecting choices, without user-drawn/manual matrix ops.
    /// </summary>
    public static List<PipelineOperation> ExtractPostScanBaselineSteps(string? stepsJson)
    {
        var result = new List<PipelineOperation>();
        foreach (var step in ReadSteps(stepsJson))
        {
            // A JSON array can hold null entries, which would otherwise reach the Parameters
            // lookups.
            if (step == null || IsManualOperation(step) || HasTrueFlag(step.Parameters, "IsManual")
                || HasTrueFlag(step.Parameters, "ForceColorTransform"))
            {
                continue;
            }

            result.Add(step);
        }

        return result;
    }

    private static bool HasTrueFlag(Dictionary<string, object>? parameters, string key)
    {
        if (parameters == null || !parameters.TryGetValue(key, out var value) || value == null)
        {
            return false;
        }

        // A value may be a bool set in code, or a JsonElement after deserializing into object.
        // Anything else goes through its string form, where bool.TryParse accepts "true" in any
        // case.
        var raw = value is bool boolValue ? boolValue
            : value is JsonElement element ? element.ValueKind == JsonValueKind.True
            : bool.TryParse(value.ToString(), out var parsed) && parsed;
        return raw;
    }

    public static List<PipelineOperation> ReadSteps(string? stepsJson)
    {
        if (string.IsNullOrWhiteSpace(stepsJson))
        {
            return new List<PipelineOperation>();
        }

        try
        {
            // JSON "null" deserializes to null. That case and any malformed input both yield an
            // empty list, indistinguishable from no steps.
            return JsonSerializer.Deserialize<List<PipelineOperation>>(stepsJson) ?? new List<PipelineOperation>();
        }
        catch
        {
            return new List<PipelineOperation>();
        }
    }
}
