/*
 * Holds helpers that refresh metadata badges, reset OCR progress and show the cancelled-OCR
 * status, plus the worker loop that drains a channel of pages into RunOcrAsync.
 */
using System.Threading.Channels;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel
{
    private void MetadataInput_ValueChanged()
    {
        // Full validation reruns only while errors are already shown, so editing clears them as
        // they are fixed.
        if (HasValidationErrors) ValidateMetadata();
        UpdateMetadataVisualBadges();
    }

    private void ClearOcrProgress()
    {
        IsOcrRunning = false;
        OcrProgressText = string.Empty;
    }

    private void ApplyOcrCancelledStatus()
    {
        ClearOcrProgress();
        StatusText = LocalizationService.Instance["Scv.S192"];
        SelectedPageOcrStatusText = LocalizationService.Instance["Scv.S191"];
    }

    /// <summary>One OCR worker: takes pages off the queue until it is completed.</summary>
    private async Task OcrWorkerAsync(ChannelReader<Page> reader, CancellationToken ct)
    {
        // The loop ends when the writer completes the channel, or it throws when ct is cancelled.
        // Each worker handles its pages one at a time.
        await foreach (var page in reader.ReadAllAsync(ct))
            await RunOcrAsync(page, ct);
    }
}
