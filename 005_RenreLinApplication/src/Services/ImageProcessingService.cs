/*
 * Runs scanned page images through an ImagePipeline and records the outcome on each Page: the
 * processed file path, thumbnail, size, blank-page and QC notes, and the steps used. The steps
 * come from the page's stored ProcessingStepsJson when it is present and parses. Otherwise they
 * are built from a ProcessingProfile, and after the first successful profile-based run the
 * detected rotate and deskew angles are frozen into that JSON, so later rebuilds replay the same
 * geometry. Output files follow the naming "<name>_proc", "<name>_postscan" and thumbnails. After
 * paths change, files that no page field still points at are removed by CleanupReplacedArtifacts.
 * Batch entry points call the per-page methods either one by one with QC or concurrently in fast
 * mode.
 */
namespace RenreLin.Application.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using RenreLin.Domain.Entities;
    using RenreLin.Domain.Enums;
    using RenreLin.Domain.Interfaces;
    using RenreLin.Imaging;

    /// <summary>
    /// Coordinates step building, pipeline execution, on-disk artifact bookkeeping and persistence
    /// of Page changes through the repository.
    /// </summary>
    public class ImageProcessingService
    {
        /// <summary>
        /// Used to save page changes in ProcessPageAsync and
        /// ProcessImportedPagePreservingOriginalAsync; ProcessPageFastAsync does not write through
        /// it.
        /// </summary>
        private readonly IPageRepository _pageRepository;
        /// <summary>
        /// Supplies the processed and thumbnail directories for a project path and batch code.
        /// </summary>
        private readonly IStorageService _storageService;
        /// <summary>
        /// One pipeline instance built in the constructor and shared by every call on this service,
        /// including the concurrent page calls made by ProcessBatchParallelAsync.
        /// </summary>
        private readonly ImagePipeline _pipeline;

        /// <summary>
        /// The optional geometry oracle is handed to the pipeline's GeometryOracle property; when
        /// omitted, the property is set to null.
        /// </summary>
        public ImageProcessingService(IPageRepository pageRepository, IStorageService storageService, IPageGeometryOracle? geometryOracle = null)
        {
            _pageRepository = pageRepository;
            _storageService = storageService;
            _pipeline = new ImagePipeline { GeometryOracle = geometryOracle };
        }

        /// <summary>
        /// A null, empty or whitespace HoleScope on the profile becomes "Both"; any other value
        /// passes through unchanged.
        /// </summary>
        private static string ResolveHoleScope(ProcessingProfile profile) =>
            !string.IsNullOrWhiteSpace(profile.HoleScope) ? profile.HoleScope! : "Both";

        /// <summary>
        /// Each step is added only when its flag is set in EnabledSteps, but the list order is
        /// fixed by this method rather than by the flags. Parameter dictionaries are always created
        /// as Dictionary instances, which the later casts in ProcessPageAsync and
        /// ProcessPageFastAsync rely on when they write "Angle".
        /// </summary>
        private List<PipelineOperation> ConvertProfileToOperations(ProcessingProfile profile, int dpiOverride = 0)
        {
            // A positive override wins, so a page at 600 gives 600. With override 0 and ScanDpi 0,
            // the next line falls back to 300.
            int dpiValue = dpiOverride > 0 ? dpiOverride : profile.ScanDpi;
            if (dpiValue <= 0) dpiValue = 300;

            var ops = new List<PipelineOperation>();

            // Content-based auto-crop FIRST, so artifact-inclusive scans have the sheet
            // extracted before deskew + hole punch scoring run.
            if (profile.EnabledSteps.HasFlag(ImageProcessingStep.AutoCrop))
                ops.Add(new PipelineOperation { Type = "AutoCrop" });

            // Blank page detection — fires when either the flag is set OR lifecycle action is delete.
            if (profile.EnabledSteps.HasFlag(ImageProcessingStep.QualityCheck) || profile.BlankPageAction == BlankPageAction.Delete)
                ops.Add(new PipelineOperation { Type = "BlankPage", Parameters = new Dictionary<string, object?> { { "Threshold", profile.BlankPageThreshold }, { "DeleteThreshold", profile.BlankPageDeleteThreshold }, { "Dpi", dpiValue } } });

            // Auto-orientation (0/90/180/270) from content geometry
            if (profile.EnabledSteps.HasFlag(ImageProcessingStep.AutoRotate))
                ops.Add(new PipelineOperation { Type = "AutoRotate", Parameters = new Dictionary<string, object?> { { "Dpi", dpiValue }, { "MinConfidence", profile.OrientationMinConfidence } } });

            // MaxAngle is passed to bound the deskew correction; no Angle key is set here, and the
            // first successful rebuild adds one from the detected result.
            if (profile.EnabledSteps.HasFlag(ImageProcessingStep.Deskew))
                ops.Add(new PipelineOperation { Type = "Deskew", Parameters = new Dictionary<string, object?> { { "MaxAngle", profile.MaxDeskewAngle } } });

            // Hole diameters and margin are given in millimetres, along with the DPI the pipeline
            // needs to relate them to the page. Protected zones are attached only when the profile
            // has any.
            if (profile.EnabledSteps.HasFlag(ImageProcessingStep.HolePunchRemoval))
                ops.Add(new PipelineOperation { Type = "HolePunch", Parameters = WithProtectedZones(profile, new Dictionary<string, object?> { { "MinDiameterMm", profile.HoleDiameterMmMin }, { "MaxDiameterMm", profile.HoleDiameterMmMax }, { "MarginMm", profile.HoleMarginMm }, { "Dpi", dpiValue }, { "Scope", ResolveHoleScope(profile) } }) });

            // The area and dimension limits are the profile's values named at 300 dpi, sent
            // together with the page's actual DPI; this method does no scaling itself.
            if (profile.EnabledSteps.HasFlag(ImageProcessingStep.Despeckle))
                ops.Add(new PipelineOperation { Type = "Despeckle", Parameters = WithProtectedZones(profile, new Dictionary<string, object?> { { "MaxArea", profile.DespeckleMaxAreaAt300Dpi }, { "MaxDim", profile.DespeckleMaxDimAt300Dpi }, { "Dpi", dpiValue } }) });

            if (profile.EnabledSteps.HasFlag(ImageProcessingStep.Denoise))
                ops.Add(new PipelineOperation { Type = "Denoise", Parameters = new Dictionary<string, object?> { { "Strength", profile.DenoiseStrength } } });

            // ContrastAlpha is passed as "Contrast" and ContrastBeta as "Brightness".
            if (profile.EnabledSteps.HasFlag(ImageProcessingStep.Contrast))
                ops.Add(new PipelineOperation { Type = "Contrast", Parameters = new Dictionary<string, object?> { { "Contrast", profile.ContrastAlpha }, { "Brightness", profile.ContrastBeta } } });

            // Binarization is the last step added, so it acts on the page after all geometry and
            // cleanup steps.
            if (profile.EnabledSteps.HasFlag(ImageProcessingStep.Binarize))
                ops.Add(new PipelineOperation { Type = "Binarization", Parameters = new Dictionary<string, object?> { { "Method", profile.BinarizationMethod }, { "Threshold", profile.BinarizationThreshold } } });

            // An empty list results when no flag is set and BlankPageAction is not Delete.
            return ops;
        }

        /// <summary>
        /// Multi-step Smart Auto-Fix chain for Active Workbench: AutoCrop → BlankPage → AutoRotate → Deskew → HolePunch → Despeckle.
        /// </summary>
        public List<PipelineOperation> BuildAutoFixOperations(ProcessingProfile profile, int dpi, string? holeScope = null)
        {
            // DPI falls back from the argument to the profile's ScanDpi to 300; for example, (0,
            // ScanDpi 0) gives 300.
            if (dpi <= 0) dpi = profile.ScanDpi;
            if (dpi <= 0) dpi = 300;

            // An explicit non-blank holeScope argument overrides the profile's scope; otherwise
            // the same "Both" default as the profile path applies.
            var scope = string.IsNullOrWhiteSpace(holeScope) ? ResolveHoleScope(profile) : holeScope;

            // All six steps are always returned, whatever EnabledSteps says; only their parameters
            // come from the profile.
            return new List<PipelineOperation>
            {
                new PipelineOperation { Type = "AutoCrop" },
                new PipelineOperation { Type = "BlankPage", Parameters = new Dictionary<string, object?> { { "Threshold", profile.BlankPageThreshold }, { "DeleteThreshold", profile.BlankPageDeleteThreshold }, { "Dpi", dpi } } },
                new PipelineOperation { Type = "AutoRotate", Parameters = new Dictionary<string, object?> { { "Dpi", dpi }, { "MinConfidence", profile.OrientationMinConfidence } } },
                new PipelineOperation { Type = "Deskew", Parameters = new Dictionary<string, object?> { { "MaxAngle", profile.MaxDeskewAngle } } },
                new PipelineOperation { Type = "HolePunch", Parameters = WithProtectedZones(profile, new Dictionary<string, object?> { { "MinDiameterMm", profile.HoleDiameterMmMin }, { "MaxDiameterMm", profile.HoleDiameterMmMax }, { "MarginMm", profile.HoleMarginMm }, { "Dpi", dpi }, { "Scope", scope } }) },
                new PipelineOperation { Type = "Despeckle", Parameters = WithProtectedZones(profile, new Dictionary<string, object?> { { "MaxArea", profile.DespeckleMaxAreaAt300Dpi }, { "MaxDim", profile.DespeckleMaxDimAt300Dpi }, { "Dpi", dpi } }) },
            };
        }

        /// <summary>
        /// Adds the protected zones JSON string as-is, without parsing it, and returns the same
        /// dictionary it was given, now changed.
        /// </summary>
        private static Dictionary<string, object?> WithProtectedZones(ProcessingProfile profile, Dictionary<string, object?> parameters)
        {
            if (!string.IsNullOrWhiteSpace(profile.ProtectedZonesJson))
                parameters["ProtectedZones"] = profile.ProtectedZonesJson;
            return parameters;
        }
        private static void LogPageTiming(Page page, PipelineResult result)
        {
        }

        /// <summary>
        /// Path for the preserved post-scan baseline (physics + QC only).
        /// </summary>
        public static string GetPostScanBaselinePath(string processedDir, string originalFilePath, string procExt)
        {
            // Only the file name stem of the original is kept. For example, processedDir "p",
            // original "scan01.tif" and procExt ".png" give "p/scan01_postscan.png".
            var nameWithoutExt = Path.GetFileNameWithoutExtension(originalFilePath);
            return Path.Combine(processedDir, nameWithoutExt + "_postscan" + procExt);
        }

        /// <summary>
        /// Locate an existing post-scan baseline on disk (any extension).
        /// </summary>
        public static string? FindExistingPostScanBaselinePath(string processedDir, string originalFilePath)
        {
            // Returns null at once for blank inputs instead of building a path from them.
            if (string.IsNullOrWhiteSpace(processedDir) || string.IsNullOrWhiteSpace(originalFilePath))
                return null;

            var nameWithoutExt = Path.GetFileNameWithoutExtension(originalFilePath);
            // The baseline keeps whatever extension the processed file had when it was copied, so
            // several extensions are probed; the first one found in this order wins.
            foreach (var ext in new[] { ".jpg", ".png", ".tif", ".tiff", ".jpeg" })
            {
                var candidate = Path.Combine(processedDir, nameWithoutExt + "_postscan" + ext);
                if (File.Exists(candidate))
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// Import pipeline: straighten pixels on disk without losing the original artifact.
        /// Preserved post-scan baseline = deskew/rotate only (no hole punch / binarize).
        /// Display = deskewed picture; ProcessedFilePath = same geometry for export.
        /// </summary>
        public async Task<PipelineResult> ProcessPageAsync(Page page, string projectPath, string batchCode, ProcessingProfile profile, bool runQc = false, CancellationToken ct = default, bool allowDirectLastStep = false)
        {
            // Cancellation is checked before any disk or pipeline work starts.
            ct.ThrowIfCancellationRequested();
            var processedDir = _storageService.GetProcessedPath(projectPath, batchCode);
            var thumbsDir = _storageService.GetThumbnailsPath(projectPath, batchCode);

            // The current paths are captured before the page fields are overwritten, so
            // CleanupReplacedArtifacts can later tell which old files were replaced.
            var previousProcessedPath = page.ProcessedFilePath;
            var previousThumbPath = page.ThumbnailPath;

            List<PipelineOperation> operations;
            // Stored steps take precedence over the profile. If the JSON deserializes to null, the
            // list is empty but hadStepsJson stays true.
            bool hadStepsJson = !string.IsNullOrEmpty(page.ProcessingStepsJson);
            if (hadStepsJson)
            {
                try
                {
                    operations = JsonSerializer.Deserialize<List<PipelineOperation>>(page.ProcessingStepsJson!)
                        ?? new List<PipelineOperation>();
                }
                catch
                {
                    // Malformed JSON falls back to the profile. Clearing hadStepsJson makes a
                    // successful run write fresh step JSON with the frozen angles.
                    operations = ConvertProfileToOperations(profile, page.Dpi);
                    hadStepsJson = false;
                }
            }
            else
            {
                operations = ConvertProfileToOperations(profile, page.Dpi);
            }

            // The output name is the original's stem plus "_proc" plus an extension chosen from
            // the original, the color mode and the steps. For example, "scan01.tif" becomes
            // "scan01_proc" followed by that extension, inside the processed directory.
            var resolvedProcExt = ImagePipeline.ResolveProcessedExtension(page.OriginalFilePath, page.ColorMode, operations);
            var processedFileName = Path.GetFileNameWithoutExtension(page.OriginalFilePath) + "_proc" + resolvedProcExt;
            var processedPath = Path.Combine(processedDir, processedFileName);

            // Save true post-scan baseline (deskew only) before first full rebuild.
            if (hadStepsJson && operations.Count > 0 &&
                !string.IsNullOrWhiteSpace(previousProcessedPath) &&
                File.Exists(previousProcessedPath) &&
                FindExistingPostScanBaselinePath(processedDir, page.OriginalFilePath) == null)
            {
                var postScanSteps = PipelineStepPolicy.ExtractPostScanBaselineSteps(page.ProcessingStepsJson);
                // The copy happens only when the stored steps are at most one step beyond those
                // the policy reports as baseline steps; for example, 3 stored steps with 2
                // baseline steps gives 1, so the copy is made.
                if (operations.Count - postScanSteps.Count <= 1)
                {
                    try
                    {
                        // The baseline takes the previous processed file's extension, not the
                        // newly resolved one.
                        var baselinePath = GetPostScanBaselinePath(processedDir, page.OriginalFilePath, Path.GetExtension(previousProcessedPath));
                        // The directory is created before copying. Any failure in this block is
                        // swallowed, so the rebuild still goes ahead.
                        Directory.CreateDirectory(processedDir);
                        File.Copy(previousProcessedPath, baselinePath, overwrite: true);
                    }
                    catch
                    {
                        // Best effort; geometry rebuild will not have a baseline.
                    }
                }
            }

            // OCR/export after deskew-only: transform stored picture, not original artifact.
            if (allowDirectLastStep && !runQc && hadStepsJson && operations.Count > 0 &&
                ImagePipeline.CanApplyDirectTransform(operations[^1]))
            {
                // The previous processed file is preferred as the source. The original is used
                // only when the list holds a single step, because then transforming the original
                // equals replaying all the steps. If neither is usable, the code drops to the full
                // rebuild below.
                var sourcePath = !string.IsNullOrWhiteSpace(previousProcessedPath) && File.Exists(previousProcessedPath)
                    ? previousProcessedPath
                    : (operations.Count == 1 && !string.IsNullOrWhiteSpace(page.OriginalFilePath) && File.Exists(page.OriginalFilePath)
                        ? page.OriginalFilePath
                        : null);
                if (!string.IsNullOrWhiteSpace(sourcePath))
                {
                    string? directThumbPath = null;
                    // Applies only the last step to the source, writing to the new processed path;
                    // 200 is passed along with the thumbnail directory, and the thumbnail path
                    // comes back through the out parameter.
                    var directResult = _pipeline.ApplyDirectTransform(sourcePath, processedPath, operations[^1], page.ColorMode, thumbsDir, out directThumbPath, 200);
                    LogPageTiming(page, directResult);
                    // If the direct transform fails, nothing on the page changes and execution
                    // falls through to the full rebuild from the original.
                    if (directResult.Success)
                    {
                        // The pipeline may return no thumbnail path, in which case one is
                        // generated from the new processed file.
                        if (string.IsNullOrWhiteSpace(directThumbPath))
                            directThumbPath = _pipeline.GenerateThumbnail(processedPath, thumbsDir);
                        page.ProcessedFilePath = processedPath;
                        page.ThumbnailPath = directThumbPath;
                        page.Width = directResult.Width;
                        page.Height = directResult.Height;
                        // Old files are removed before saving, after the page already points at
                        // the new paths, so the new files are never deleted.
                        CleanupReplacedArtifacts(page, previousProcessedPath, previousThumbPath);
                        await _pageRepository.UpdateAsync(page, ct);
                        return directResult;
                    }
                }
            }

            // Cancellation is checked again, because the baseline copy or a failed direct attempt
            // may have taken time.
            ct.ThrowIfCancellationRequested();
            // The full rebuild always reads the original scan, never an earlier processed file;
            // DPI is the page's own when positive, otherwise the profile's ScanDpi.
            var result = _pipeline.Process(page.OriginalFilePath, processedPath, operations, runQc, page.Dpi > 0 ? page.Dpi : profile.ScanDpi, page.ColorMode);
            LogPageTiming(page, result);

            // On failure the page is left unchanged and not saved; the failed result is still
            // returned to the caller.
            if (result.Success)
            {
                page.ProcessedFilePath = processedPath;
                var thumbPath = _pipeline.GenerateThumbnail(processedPath, thumbsDir);
                page.ThumbnailPath = thumbPath;
                page.Width = result.Width;
                page.Height = result.Height;

                // First rebuild: persist step JSON with resolved rotate/deskew angles.
                if (!hadStepsJson)
                {
                    // AutoRotate becomes a fixed Rotate and Deskew gets an explicit Angle, both
                    // taken from this run's result (0 when absent), so replaying the stored JSON
                    // later yields the same geometry without detecting it again.
                    foreach (var op in operations)
                    {
                        if (op.Type == "AutoRotate")
                        {
                            op.Type = "Rotate";
                            ((Dictionary<string, object?>)op.Parameters!)["Angle"] = result.RotationAngle ?? 0;
                        }
                        else if (op.Type == "Deskew")
                        {
                            ((Dictionary<string, object?>)op.Parameters!)["Angle"] = result.DeskewAngle ?? 0;
                        }
                    }
                    // The profile-derived steps, now carrying fixed angles, become the page's
                    // stored steps.
                    page.ProcessingStepsJson = JsonSerializer.Serialize(operations);

                    // A full-runbook rebuild invalidates the old +deskew-only baseline; only
                    // QC deskew re-picks may refresh it. Without this, Ctrl+0 and _PROCESSED
                    // fallback list discarded geometry while WB showed post-scan + QC.
                    var staleDeskewBaseline = FindExistingPostScanBaselinePath(processedDir, page.OriginalFilePath);
                    // Uses TryDeleteFile, so a failure to delete the old baseline is ignored.
                    if (staleDeskewBaseline != null)
                        TryDeleteFile(staleDeskewBaseline);
                }

                // QC fields and notes are updated only when runQc is true; otherwise existing
                // notes and status are left as they were.
                if (runQc)
                {
                    page.IsBlankPage = result.IsBlankPage;
                    page.BlankScore = result.BlankScore;

                    var notes = new List<string>();
                    bool needsReview = false;

                    // Confident blanks (IsBlankForDelete) and suspected blanks get different
                    // notes, both including the score to one decimal place.
                    if (result.IsBlankPage)
                    {
                        notes.Add(result.IsBlankForDelete
                            ? $"Trang trắng ({result.BlankScore:F1}%)"
                            : $"Nghi trang trắng ({result.BlankScore:F1}%) — cần kiểm tra");
                        // With the Flag action any blank needs review; with Delete only a blank
                        // below the delete confidence does. Other actions add just the note.
                        if (profile.BlankPageAction == BlankPageAction.Flag)
                            needsReview = true;
                        else if (profile.BlankPageAction == BlankPageAction.Delete && !result.IsBlankForDelete)
                            needsReview = true;
                    }

                    // A missing residual skew counts as 0. For example, -1.5 becomes 1.5, which is
                    // above 1 and is flagged; exactly 1 is not.
                    double residualSkew = Math.Abs(result.ResidualSkewAngle ?? 0);
                    if (residualSkew > 1)
                    {
                        notes.Add($"Bị lệch ({residualSkew:F1}°)");
                        needsReview = true;
                    }

                    // A page is marked blurry only when a blur score exists and is below the
                    // profile's BlurThreshold.
                    if (result.BlurScore.HasValue && result.BlurScore.Value < profile.BlurThreshold)
                    {
                        notes.Add($"Bị mờ (Blur: {result.BlurScore:F1})");
                        needsReview = true;
                    }

                    // A rotation that was applied is only noted. A rotation that was detected but
                    // not applied (low confidence) is noted and sent to review.
                    if (result.RotationAngle.HasValue && result.RotationAngle.Value != 0)
                    {
                        notes.Add($"Đã tự xoay {result.RotationAngle}° (tin cậy {result.RotationConfidence:P0})");
                    }
                    else if (result.DetectedRotation.HasValue && result.DetectedRotation.Value != 0)
                    {
                        notes.Add($"Nghi sai hướng {result.DetectedRotation}° (tin cậy thấp {result.RotationConfidence:P0}) — cần kiểm tra");
                        needsReview = true;
                    }

                    // Finds the contrast step by its exact step name, then reads its findings by
                    // matching fixed substrings in the message text.
                    var contrastStep = result.StepResults.FirstOrDefault(r => r.StepName == "Contrast & Border Check");
                    if (contrastStep != null && contrastStep.Message != null)
                    {
                        if (contrastStep.Message.Contains("Low contrast: True"))
                        {
                            notes.Add("Tương phản thấp");
                            needsReview = true;
                        }
                        if (contrastStep.Message.Contains("Borders detected: True"))
                        {
                            notes.Add("Có viền đen mép trang");
                            needsReview = true;
                        }
                    }

                    // Notes are replaced, not appended, and are set to null when no QC issue was
                    // found.
                    page.Notes = notes.Any() ? string.Join("; ", notes) : null;

                    // QC status is only ever raised to NeedsReview here; it is never reset to
                    // another value.
                    if (needsReview)
                        page.QcStatus = QcStatus.NeedsReview;

                    if (result.IsBlankPage && profile.BlankPageAction == BlankPageAction.Delete)
                    {
                        if (result.IsBlankForDelete)
                        {
                            // A confident blank under the Delete action is soft-deleted on the
                            // Page, and its processed file is removed from disk.
                            page.IsDeleted = true;
                            page.DeletedAt = DateTime.UtcNow;
                            TryDeleteFile(processedPath);
                            page.ProcessedFilePath = null;
                            // If the thumbnail points at the processed file just deleted, a new
                            // thumbnail is made from the original; if none comes back, the
                            // original's own path is used.
                            if (string.Equals(page.ThumbnailPath, processedPath, StringComparison.OrdinalIgnoreCase))
                            {
                                var originalThumbPath = _pipeline.GenerateThumbnail(page.OriginalFilePath, thumbsDir);
                                page.ThumbnailPath = !string.IsNullOrEmpty(originalThumbPath) ? originalThumbPath : page.OriginalFilePath;
                            }
                        }
                        else
                        {
                            // A blank that is not confident enough for deletion under the Delete
                            // action is kept and marked for review.
                            page.QcStatus = QcStatus.NeedsReview;
                        }
                    }
                }

                // This runs after every QC change, so a thumbnail replaced during blank handling
                // is also compared against the page's current paths.
                CleanupReplacedArtifacts(page, previousProcessedPath, previousThumbPath);
                await _pageRepository.UpdateAsync(page, ct);
            }

            return result;
        }

        /// <summary>
        /// Legacy/rotate mode: straighten pixels on disk. Preserved post-scan baseline = original scan (no pixel changes).
        /// </summary>
        public async Task<double> ProcessImportedPagePreservingOriginalAsync(
            Page page,
            string projectPath,
            string batchCode,
            ProcessingProfile profile,
            bool autoRotate,
            CancellationToken ct = default)
        {
            // Only automatic rotation is tried. The returned value is the rotation applied in
            // degrees, or 0 when the page is left as its original scan.
            ct.ThrowIfCancellationRequested();
            var thumbsDir = _storageService.GetThumbnailsPath(projectPath, batchCode);

            double appliedRotation;
            if (autoRotate)
            {
                var rotateOps = new List<PipelineOperation>
                {
                    new PipelineOperation
                    {
                        Type = "AutoRotate",
                        Parameters = new Dictionary<string, object?>
                        {
                            { "Dpi", page.Dpi > 0 ? page.Dpi : profile.ScanDpi },
                            { "MinConfidence", profile.OrientationMinConfidence }
                        }
                    }
                };

                // Determine correct extension
                var preScanProcessedDir = _storageService.GetProcessedPath(projectPath, batchCode);
                // The output path is built with the same "_proc" naming as the full rebuild, with
                // an extension resolved for the rotate-only step.
                var preScanExt = ImagePipeline.ResolveProcessedExtension(page.OriginalFilePath, page.ColorMode, rotateOps);
                var preScanProcessedPath = Path.Combine(preScanProcessedDir, Path.GetFileNameWithoutExtension(page.OriginalFilePath) + "_proc" + preScanExt);

                // Runs without QC, using the page DPI when positive and otherwise the profile's
                // ScanDpi.
                var result = _pipeline.Process(
                    page.OriginalFilePath,
                    preScanProcessedPath,
                    rotateOps,
                    false,
                    page.Dpi > 0 ? page.Dpi : profile.ScanDpi,
                    page.ColorMode);

                appliedRotation = result.RotationAngle ?? 0;
                // Rotations within 0.001 of zero are treated as none. A failed run also counts as
                // none, even if it reported an angle.
                if (result.Success && Math.Abs(appliedRotation) > 0.001)
                {
                    // The detected angle is frozen as a Rotate step, so the stored JSON replays
                    // this exact rotation later.
                    rotateOps[0].Type = "Rotate";
                    ((Dictionary<string, object?>)rotateOps[0].Parameters!)["Angle"] = appliedRotation;

                    page.ProcessedFilePath = preScanProcessedPath;
                    page.ThumbnailPath = _pipeline.GenerateThumbnail(preScanProcessedPath, thumbsDir, 200);
                    page.Width = result.Width;
                    page.Height = result.Height;
                    page.ProcessingStepsJson = JsonSerializer.Serialize(rotateOps);
                    await _pageRepository.UpdateAsync(page, ct);
                    return appliedRotation;
                }

                // When no rotation was applied, any file the pipeline wrote at the "_proc" path is
                // removed, so the page keeps no processed copy.
                TryDeleteFile(preScanProcessedPath);
            }

            // No geometric fix needed: processed file IS the original
            page.ProcessedFilePath = null;
            page.ProcessingStepsJson = null;
            try
            {
                page.ThumbnailPath = _pipeline.GenerateThumbnail(page.OriginalFilePath, thumbsDir, 200);
            }
            catch (Exception)
            {
                // Never NULL — fallback to original artifact
                page.ThumbnailPath = page.OriginalFilePath;
            }
            await _pageRepository.UpdateAsync(page, ct);
            return 0;
        }

        /// <summary>
        /// Missing, blank or undeletable paths are ignored; any exception from the delete is
        /// swallowed.
        /// </summary>
        private static void TryDeleteFile(string? path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes orphaned disk artifacts after path changes (rebuild, fast edit, blank-page delete/flag).
        /// </summary>
        private static void CleanupReplacedArtifacts(Page page, string? previousProcessedPath, string? previousThumbPath)
        {
            // The old processed file is deleted only if it is no longer the page's processed path
            // and is not the original scan; comparison ignores case. For example, "a_proc.tif"
            // replaced by "a_proc.png" is deleted, while an identical path that was overwritten in
            // place is kept.
            if (!string.IsNullOrWhiteSpace(previousProcessedPath)
                && !string.Equals(previousProcessedPath, page.ProcessedFilePath, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(previousProcessedPath, page.OriginalFilePath, StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteFile(previousProcessedPath);
            }

            // The old thumbnail is kept if it is still the current thumbnail, the original or the
            // processed file; only then is a real orphan removed.
            if (!string.IsNullOrWhiteSpace(previousThumbPath)
                && !string.Equals(previousThumbPath, page.ThumbnailPath, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(previousThumbPath, page.OriginalFilePath, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(previousThumbPath, page.ProcessedFilePath, StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteFile(previousThumbPath);
            }
        }


        /// <summary>
        /// Applies an edit to many pages. Each page already carries its steps (the edit last) in ProcessingStepsJson:
        /// rotate/flip transform the stored picture, other edits rebuild it from the original.
        /// </summary>
        public static void ApplyLosslessOperationsBatch(IReadOnlyList<Page> pages, IReadOnlyList<PipelineOperation> operations, string storagePath, string batchCode, ImageProcessingService service, CancellationToken ct = default)
        {
            // A default profile is enough here because every page ends up with step JSON, so the
            // profile only matters if that JSON fails to parse or the page has no DPI.
            var profile = new ProcessingProfile();
            foreach (var page in pages)
            {
                ct.ThrowIfCancellationRequested();
                // Pages without stored steps get the batch operations as their steps, which makes
                // hadStepsJson true inside ProcessPageAsync.
                if (string.IsNullOrEmpty(page.ProcessingStepsJson))
                    page.ProcessingStepsJson = JsonSerializer.Serialize(operations);
                // Pages are processed one at a time, with each call blocking until it finishes. QC
                // is off and the last step may be applied directly to the stored picture.
                service.ProcessPageAsync(page, storagePath, batchCode, profile, runQc: false, ct, allowDirectLastStep: true).GetAwaiter().GetResult();
            }
        }

        /// <summary>Xử lý trang như màn hình quét gọi: mã lô lấy từ metadata của trang.</summary>
        public Task<PipelineResult> ProcessPageAsync(Page page, ProcessingProfile profile, ScanProfile? scanProfile, PageMetadata metadata, string storageRoot, CancellationToken ct = default)
            => ProcessPageAsync(page, storageRoot, metadata.BatchCode, profile, true, ct);

        /// <summary>Ghi bản thu nhỏ JPEG (cạnh dài tối đa maxDimension, chất lượng jpegQuality) của ảnh nguồn.</summary>
        public static Task DownscaleImageAsync(string sourcePath, string destPath, int maxDimension, int jpegQuality, CancellationToken ct = default)
            => Task.Run(() =>
            {
                // The image is loaded as 3-channel color, so the JPEG output is color even for
                // grayscale sources.
                using var img = OpenCvSharp.Cv2.ImRead(sourcePath, OpenCvSharp.ImreadModes.Color);
                // An unreadable or missing file produces an empty Mat and raises an exception.
                if (img.Empty()) throw new InvalidOperationException($"Không đọc được ảnh: {sourcePath}");
                // The scale is capped at 1, so images are never enlarged. For example, 4000x3000
                // with maxDimension 1000 gives 0.25 and an output of 1000x750, while 800x600 stays
                // 800x600.
                var scale = Math.Min(1.0, maxDimension / (double)Math.Max(img.Width, img.Height));
                // Each side is clamped to at least 1 pixel, so a very small scale still produces a
                // valid image. Area interpolation is used for the shrink.
                using var resized = img.Resize(new OpenCvSharp.Size(Math.Max(1, (int)(img.Width * scale)), Math.Max(1, (int)(img.Height * scale))), 0, 0, OpenCvSharp.InterpolationFlags.Area);
                // The encoder is chosen from destPath's extension; the quality parameter applies
                // when that is JPEG.
                OpenCvSharp.Cv2.ImWrite(destPath, resized, new OpenCvSharp.ImageEncodingParam(OpenCvSharp.ImwriteFlags.JpegQuality, jpegQuality));
            }, ct);

        /// <summary>
        /// Pages run one after another with QC on. Results are in page order, and a failed page
        /// still adds its result.
        /// </summary>
        public async Task<IReadOnlyList<PipelineResult>> ProcessBatchAsync(IReadOnlyList<Page> pages, string projectPath, string batchCode, ProcessingProfile profile, IProgress<(int Current, int Total, string Message)>? progress = null, CancellationToken ct = default)
        {
            var results = new List<PipelineResult>();
            for (int i = 0; i < pages.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Progress is reported before each page starts, 1-based; for example, "Processing
                // page 3/10..." while the third page runs.
                progress?.Report((i + 1, pages.Count, $"Processing page {i + 1}/{pages.Count}..."));

                var result = await ProcessPageAsync(pages[i], projectPath, batchCode, profile, runQc: true, ct: ct);
                results.Add(result);
            }
            return results;
        }

        /// <summary>
        /// Optimized: Processes a page without QC passes.
        /// </summary>
        public async Task<PipelineResult> ProcessPageFastAsync(Page page, string projectPath, string batchCode, ProcessingProfile profile, CancellationToken ct = default)
        {
            // Fast path: no direct last-step transform, no post-scan baseline copy and no QC notes
            // beyond blank handling.
            ct.ThrowIfCancellationRequested();
            var processedDir = _storageService.GetProcessedPath(projectPath, batchCode);
            var thumbsDir = _storageService.GetThumbnailsPath(projectPath, batchCode);

            var previousProcessedPath = page.ProcessedFilePath;
            var previousThumbPath = page.ThumbnailPath;

            List<PipelineOperation> operations;
            // This mirrors hadStepsJson in ProcessPageAsync but is inverted; true means the
            // profile steps were used and their angles must be frozen after success.
            bool usedProfileFallback = string.IsNullOrEmpty(page.ProcessingStepsJson);
            if (!usedProfileFallback)
            {
                try
                {
                    operations = JsonSerializer.Deserialize<List<PipelineOperation>>(page.ProcessingStepsJson!) ?? new List<PipelineOperation>();
                }
                catch
                {
                    operations = ConvertProfileToOperations(profile, page.Dpi);
                    usedProfileFallback = true;
                }
            }
            else
            {
                operations = ConvertProfileToOperations(profile, page.Dpi);
            }

            var resolvedProcExt = ImagePipeline.ResolveProcessedExtension(page.OriginalFilePath, page.ColorMode, operations);
            var processedFileName = Path.GetFileNameWithoutExtension(page.OriginalFilePath) + "_proc" + resolvedProcExt;
            var processedPath = Path.Combine(processedDir, processedFileName);

            // The rebuild always starts from the original scan with QC disabled.
            var result = _pipeline.Process(page.OriginalFilePath, processedPath, operations, false, page.Dpi > 0 ? page.Dpi : profile.ScanDpi, page.ColorMode);
            LogPageTiming(page, result);

            if (result.Success)
            {
                page.ProcessedFilePath = processedPath;
                var thumbPath = _pipeline.GenerateThumbnail(processedPath, thumbsDir);
                // Never NULL — fallback to original artifact
                page.ThumbnailPath = !string.IsNullOrEmpty(thumbPath) ? thumbPath : processedPath;
                page.Width = result.Width;
                page.Height = result.Height;

                // Same angle freezing and stale-baseline removal as the first rebuild in
                // ProcessPageAsync.
                if (usedProfileFallback)
                {
                    foreach (var op in operations)
                    {
                        if (op.Type == "AutoRotate")
                        {
                            op.Type = "Rotate";
                            ((Dictionary<string, object?>)op.Parameters!)["Angle"] = result.RotationAngle ?? 0;
                        }
                        else if (op.Type == "Deskew")
                        {
                            ((Dictionary<string, object?>)op.Parameters!)["Angle"] = result.DeskewAngle ?? 0;
                        }
                    }
                    page.ProcessingStepsJson = JsonSerializer.Serialize(operations);

                    var staleDeskewBaseline = FindExistingPostScanBaselinePath(processedDir, page.OriginalFilePath);
                    if (staleDeskewBaseline != null)
                        TryDeleteFile(staleDeskewBaseline);
                }

                // Blank handling reads the result's blank fields when the QualityCheck flag is set
                // or the Delete action is configured, the same condition that adds the BlankPage
                // step.
                if (profile.EnabledSteps.HasFlag(ImageProcessingStep.QualityCheck) || profile.BlankPageAction == BlankPageAction.Delete)
                {
                    try
                    {
                        page.BlankScore = result.BlankScore;
                        page.IsBlankPage = result.IsBlankPage;

                        if (page.IsBlankPage)
                        {
                            if (profile.BlankPageAction == BlankPageAction.Delete
                                && result.IsBlankForDelete)
                            {
                                // Hard delete only for very confident detections
                                page.IsDeleted = true;
                                page.DeletedAt = DateTime.UtcNow;
                                page.Notes = $"Tự động loại bỏ trang trắng ({page.BlankScore:F1}%)";

                                // Both processed copy AND derived thumbnail must be deleted
                                TryDeleteFile(processedPath);
                                page.ProcessedFilePath = null;
                                // The earlier thumbnail is restored only if it still exists on
                                // disk. Otherwise the thumbnail keeps pointing at the new one made
                                // from the now-deleted processed file.
                                if (!string.IsNullOrWhiteSpace(previousThumbPath) && File.Exists(previousThumbPath))
                                {
                                    TryDeleteFile(thumbPath);
                                    page.ThumbnailPath = previousThumbPath;
                                }
                            }
                            else if (profile.BlankPageAction == BlankPageAction.Flag
                                     || (profile.BlankPageAction == BlankPageAction.Delete && !result.IsBlankForDelete))
                            {
                                // Flag, or Delete without confident detection, marks the page for
                                // review and replaces its notes.
                                page.QcStatus = QcStatus.NeedsReview;
                                page.Notes = $"Nghi trang trắng ({page.BlankScore:F1}%) — cần kiểm tra";
                            }
                        }
                    }
                    catch
                    {
                        // Quality check is optional — never fail the whole pipeline because of it.
                    }
                }

                // Changes are only made on the Page object here; this method does not call the
                // repository.
                CleanupReplacedArtifacts(page, previousProcessedPath, previousThumbPath);
            }

            return result;
        }

        /// <summary>
        /// Processes pages concurrently using Optimized Fast Mode (zero intermediate QC passes)!
        /// </summary>
        public async Task<IReadOnlyList<PipelineResult>> ProcessBatchParallelAsync(IReadOnlyList<Page> pages, string projectPath, string batchCode, ProcessingProfile profile, int maxParallelism = 4, IProgress<(int Current, int Total, string Message)>? progress = null, CancellationToken ct = default)
        {
            // Results are stored by page index, so the returned array follows input order even
            // though pages finish out of order.
            var results = new PipelineResult[pages.Count];
            var completed = 0;

            // At most maxParallelism pages run at once, and ct cancels the whole loop.
            await Parallel.ForEachAsync(Enumerable.Range(0, pages.Count), new ParallelOptions
            {
                MaxDegreeOfParallelism = maxParallelism,
                CancellationToken = ct
            }, async (i, token) =>
            {
                var result = await ProcessPageFastAsync(pages[i], projectPath, batchCode, profile, token);
                results[i] = result;

                // Interlocked keeps the shared completion count exact across concurrent pages.
                var current = Interlocked.Increment(ref completed);
                // Reports every 5th completion and the last one; for example, 12 pages report at
                // 5, 10 and 12.
                if (current % 5 == 0 || current == pages.Count)
                {
                    progress?.Report((current, pages.Count, $"Đã xử lý {current}/{pages.Count} trang..."));
                }
            });

            return results;
        }
    }
}
