/*
 * Builds image pipeline operations from processing profiles and from toolbar commands, and applies
 * them to the selected page or to every page ticked for processing. A tool command is first
 * normalized into a PipelineOperation. ApplyOperationOnScopeAsync then adds ROI bounds and records
 * the operation in each page's ProcessingStepsJson, pushing the previous JSON onto the undo stack.
 * It runs the image work on a background thread while holding _fastTransformGate. One page is
 * re-run through ImageProcessingService.ProcessPageAsync in its own DI scope, while several pages
 * get one batch JSON update followed by either chunked fast rotations or a batch lossless apply.
 * Afterwards the UI is refreshed page by page, or the whole batch is reloaded when more than five
 * pages changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Application.Services;
using RenreLin.License;
using RenreLin.Views.Pages;
using Wpf.Ui.Controls;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
using WpfRichTextBox = System.Windows.Controls.RichTextBox;
using WpfPoint = System.Windows.Point;




namespace RenreLin.ViewModels
{
    public partial class ScanWorkspaceViewModel : ObservableObject
    {
        /// <summary>
        /// Maps the profile's EnabledSteps flags to operations in a fixed order: AutoCrop,
        /// AutoRotate, Deskew, HolePunch, Despeckle, Denoise, Contrast, Binarization. The order is
        /// set by the sequence of these checks, not by the enum, so moving a block changes
        /// processing order. A profile with no flags set yields an empty list, and a profile with
        /// only AutoCrop and Binarization yields exactly those two entries.
        /// </summary>
        private List<RenreLin.Imaging.PipelineOperation> ConvertProfileToOperations(RenreLin.Domain.Entities.ProcessingProfile profile)
        {
            var steps = new List<RenreLin.Imaging.PipelineOperation>();

            // Cắt khung viền trước tiên
            if (profile.EnabledSteps.HasFlag(RenreLin.Domain.Enums.ImageProcessingStep.AutoCrop))
            {
                steps.Add(new RenreLin.Imaging.PipelineOperation { Type = "AutoCrop" });
            }

            // AutoRotate receives the profile's scan DPI and its orientation confidence threshold,
            // both read from the profile unchanged.
            if (profile.EnabledSteps.HasFlag(RenreLin.Domain.Enums.ImageProcessingStep.AutoRotate))
            {
                steps.Add(new RenreLin.Imaging.PipelineOperation
                {
                    Type = "AutoRotate",
                    Parameters = new Dictionary<string, object>
                    {
                        { "Dpi", profile.ScanDpi },
                        { "MinConfidence", profile.OrientationMinConfidence }
                    }
                });
            }

            if (profile.EnabledSteps.HasFlag(RenreLin.Domain.Enums.ImageProcessingStep.Deskew))
            {
                steps.Add(new RenreLin.Imaging.PipelineOperation
                {
                    Type = "Deskew",
                    Parameters = new Dictionary<string, object>
                    {
                        { "MaxAngle", profile.MaxDeskewAngle }
                    }
                });
            }

            // Hole-punch sizes and margin are passed in millimetres together with ScanDpi. A blank
            // HoleScope falls back to ResolveHoleScope() here, whereas the manual tool path in
            // ResolveHolePunchParameters falls back to "Both".
            if (profile.EnabledSteps.HasFlag(RenreLin.Domain.Enums.ImageProcessingStep.HolePunchDetection))
            {
                steps.Add(new RenreLin.Imaging.PipelineOperation
                {
                    Type = "HolePunch",
                    Parameters = new Dictionary<string, object>
                    {
                        { "MinDiameterMm", profile.HoleDiameterMmMin },
                        { "MaxDiameterMm", profile.HoleDiameterMmMax },
                        { "MarginMm", profile.HoleMarginMm },
                        { "Dpi", profile.ScanDpi },
                        { "Scope", string.IsNullOrWhiteSpace(profile.HoleScope) ? ResolveHoleScope() : profile.HoleScope }
                    }
                });
            }

            // The profile's despeckle limits named for 300 DPI are passed unchanged, alongside the
            // profile's ScanDpi.
            if (profile.EnabledSteps.HasFlag(RenreLin.Domain.Enums.ImageProcessingStep.Despeckle))
            {
                steps.Add(new RenreLin.Imaging.PipelineOperation
                {
                    Type = "Despeckle",
                    Parameters = new Dictionary<string, object>
                    {
                        { "MaxArea", profile.DespeckleMaxAreaAt300Dpi },
                        { "MaxDim", profile.DespeckleMaxDimAt300Dpi },
                        { "Dpi", profile.ScanDpi }
                    }
                });
            }

            if (profile.EnabledSteps.HasFlag(RenreLin.Domain.Enums.ImageProcessingStep.Denoise))
            {
                steps.Add(new RenreLin.Imaging.PipelineOperation
                {
                    Type = "Denoise",
                    Parameters = new Dictionary<string, object> { { "Strength", profile.DenoiseStrength } }
                });
            }

            // The profile's alpha and beta values go into the keys "Contrast" and "Brightness",
            // the same keys the manual contrast tool fills.
            if (profile.EnabledSteps.HasFlag(RenreLin.Domain.Enums.ImageProcessingStep.ContrastBrightness))
            {
                steps.Add(new RenreLin.Imaging.PipelineOperation
                {
                    Type = "Contrast",
                    Parameters = new Dictionary<string, object>
                    {
                        { "Contrast", profile.ContrastAlpha },
                        { "Brightness", profile.ContrastBeta }
                    }
                });
            }

            if (profile.EnabledSteps.HasFlag(RenreLin.Domain.Enums.ImageProcessingStep.Binarization))
            {
                steps.Add(new RenreLin.Imaging.PipelineOperation
                {
                    Type = "Binarization",
                    Parameters = new Dictionary<string, object>
                    {
                        { "Method", profile.BinarizationMethod },
                        { "Threshold", profile.BinarizationThreshold }
                    }
                });
            }

            return steps;
        }

        /// <summary>
        /// Turns a command parameter into one operation. The name is matched case-insensitively,
        /// and aliases map to one canonical Type, for example "FlipVertical" becomes Type "Flip"
        /// with Direction "Vertical". Crop, rotate, resize, sharpen, denoise, binarization,
        /// autocrop, descreen and any unknown name keep the caller's exact string as Type, so later
        /// comparisons must ignore case.
        /// </summary>
        [RelayCommand]
        private async Task ApplyOperationAsync(object parameter)
        {
            if (SelectedPage == null) return;
            // A parameter that is not a string becomes empty and the command does nothing.
            string type = parameter as string ?? string.Empty;

            if (string.IsNullOrEmpty(type)) return;

            // Build parameters based on tool operation
            var parameters = new Dictionary<string, object>();

            switch (type.ToLowerInvariant())
            {
                case "despeckle":
                    type = "Despeckle";
                    ResolveDespeckleParameters(parameters);
                    break;
                // A plain "flip" defaults to a horizontal mirror, the same as "fliphorizontal".
                case "flip":
                    type = "Flip";
                    parameters["Direction"] = "Horizontal";
                    break;
                case "fliphorizontal":
                    type = "Flip";
                    parameters["Direction"] = "Horizontal";
                    break;
                case "flipvertical":
                    type = "Flip";
                    parameters["Direction"] = "Vertical";
                    break;
                case "negative":
                case "invert":
                    type = "Invert";
                    break;
                // The three colour dropout variants differ only in the colour; each uses a fixed
                // tolerance of 30.
                case "dropoutred":
                case "colordropout":
                    type = "ColorDropout";
                    parameters["Color"] = "Red";
                    parameters["Tolerance"] = 30;
                    break;
                case "dropoutgreen":
                    type = "ColorDropout";
                    parameters["Color"] = "Green";
                    parameters["Tolerance"] = 30;
                    break;
                case "dropoutblue":
                    type = "ColorDropout";
                    parameters["Color"] = "Blue";
                    parameters["Tolerance"] = 30;
                    break;
                case "holepunch":
                case "holepunchremoval":
                case "removeholepunch":
                    type = "HolePunch";
                    ResolveHolePunchParameters(parameters);
                    break;
                case "lineremoval":
                case "removelines":
                    type = "LineRemoval";
                    // Line removal uses a fixed minimum length of 40 and removes both horizontal
                    // and vertical lines.
                    parameters["MinLength"] = 40;
                    parameters["Horizontal"] = true;
                    parameters["Vertical"] = true;
                    break;
                case "watermark":
                case "imprinter":
                    type = "Watermark";
                    // The imprint text is the selected project's code, or a fixed fallback code
                    // when there is no project, followed by the current local time to the minute.
                    parameters["Text"] = $"{SelectedProject?.Code ?? "VHDOC"} - {DateTime.Now:yyyy-MM-dd HH:mm}";
                    parameters["Position"] = "BottomRight";
                    parameters["Opacity"] = 0.6;
                    break;
                case "crop":
                    // Crop uses a fixed 50-pixel inset on every side. A 2480x3508 page gives X=50,
                    // Y=50, Width=2380, Height=3408.
                    parameters["X"] = 50;
                    parameters["Y"] = 50;
                    parameters["Width"] = SelectedPage.Width - 100;
                    parameters["Height"] = SelectedPage.Height - 100;
                    break;
                case "rotate":
                    // A rotate angle whose magnitude is at most 0.001 is treated as unset and
                    // replaced by 90. So 0 gives 90, and -90 stays -90.
                    parameters["Angle"] = Math.Abs(ToolRotateAngle) > 0.001 ? ToolRotateAngle : 90.0;
                    parameters["Expand"] = ToolRotateExpand;
                    break;
                case "resize":
                    parameters["Width"] = ToolResizeWidth;
                    parameters["Height"] = ToolResizeHeight;
                    parameters["KeepAspectRatio"] = ToolResizeKeepAspectRatio;
                    break;
                case "contrast":
                case "brightness":
                    type = "Contrast";
                    parameters["Contrast"] = ToolContrast;
                    parameters["Brightness"] = ToolBrightness;
                    break;
                case "sharpen":
                    parameters["Strength"] = ToolSharpenStrength;
                    break;
                case "denoise":
                    parameters["Strength"] = ToolDenoiseStrength;
                    break;
                case "binarization":
                    parameters["Method"] = ToolBinarizationMethod;
                    parameters["Threshold"] = ToolBinarizationThreshold;
                    break;
                // Autocrop and descreen are sent with no parameters.
                case "autocrop":
                    break;
                case "descreen":
                    break;
            }

            // Grayscale and binarization always force a color transform
            if (type.Equals("Grayscale", StringComparison.OrdinalIgnoreCase) ||
                type.Equals("Binarization", StringComparison.OrdinalIgnoreCase))
            {
                parameters["ForceColorTransform"] = true;
            }

            // The operation object is handed on as is; ApplyOperationOnScopeAsync may still add
            // ROI, IsManual and Dpi entries to the same Parameters dictionary.
            var op = new RenreLin.Imaging.PipelineOperation
            {
                Type = type,
                Parameters = parameters
            };

            await ApplyOperationOnScopeAsync(op);
        }

        /// <summary>
        /// When no processing profile is found, both despeckle limits fall back to 0. Protected
        /// zones are then added if any exist.
        /// </summary>
        private void ResolveDespeckleParameters(Dictionary<string, object> parameters)
        {
            var profile = SafeGetProcessingProfileForSelectedScanProfile();
            parameters["MaxArea"] = profile?.DespeckleMaxAreaAt300Dpi ?? 0;
            parameters["MaxDim"] = profile?.DespeckleMaxDimAt300Dpi ?? 0;
            AddProtectedZonesParameter(parameters, profile);
        }

        /// <summary>
        /// Without a profile, hole-punch removal uses 5–12 mm diameters, a 15 mm margin and scope
        /// "Both". Protected zones are appended afterwards.
        /// </summary>
        private void ResolveHolePunchParameters(Dictionary<string, object> parameters)
        {
            var profile = SafeGetProcessingProfileForSelectedScanProfile();
            parameters["MinDiameterMm"] = profile?.HoleDiameterMmMin ?? 5.0;
            parameters["MaxDiameterMm"] = profile?.HoleDiameterMmMax ?? 12.0;
            parameters["MarginMm"] = profile?.HoleMarginMm ?? 15.0;
            parameters["Scope"] = string.IsNullOrWhiteSpace(profile?.HoleScope) ? "Both" : profile!.HoleScope;
            AddProtectedZonesParameter(parameters, profile);
        }

        /// <summary>
        /// Zones from BuildProtectedZonesJson take priority, and the profile's ProtectedZonesJson
        /// is used only when that returns null. A non-null but blank result therefore does not fall
        /// back, and the key is left out entirely. The key is also left out when both sources are
        /// blank.
        /// </summary>
        private void AddProtectedZonesParameter(Dictionary<string, object> parameters, ProcessingProfile profile)
        {
            var zonesJson = BuildProtectedZonesJson() ?? profile?.ProtectedZonesJson;
            if (!string.IsNullOrWhiteSpace(zonesJson))
            {
                parameters["ProtectedZones"] = zonesJson;
            }
        }

        /// <summary>
        /// Any exception from the profile lookup is swallowed and becomes null, so the manual tool
        /// defaults above apply instead of the command failing.
        /// </summary>
        private ProcessingProfile? SafeGetProcessingProfileForSelectedScanProfile()
        {
            try
            {
                return GetProcessingProfileForSelectedScanProfile();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Adds a "Dpi" parameter only for the listed operation types, matched case-insensitively.
        /// The value is the page's DPI if positive, otherwise the profile's ScanDpi if positive,
        /// otherwise 300; page Dpi 0 with profile ScanDpi 200 gives 200. An existing "Dpi" entry is
        /// never overwritten, so the first call on an operation wins.
        /// </summary>
        private static void ApplyDpiDependentParameters(RenreLin.Imaging.PipelineOperation op, RenreLin.Domain.Entities.Page page, RenreLin.Domain.Entities.ProcessingProfile profile)
        {
            var needsDpi = op.Type.ToLowerInvariant() switch
            {
                "despeckle" or "holepunch" or "blankpage" or "removeholepunch" or
                "holepunchremoval" or "blankpagedetection" or "autorotate" or
                "colordropout" or "descreen" or "moire" => true,
                _ => false
            };
            if (!needsDpi) return;

            var dpi = page.Dpi > 0 ? page.Dpi : (profile.ScanDpi > 0 ? profile.ScanDpi : 300);
            if (!op.Parameters.ContainsKey("Dpi"))
                op.Parameters["Dpi"] = dpi;
        }

        /// <summary>
        /// Drops every earlier step of the same type, ignoring case, so that a non-cumulative
        /// operation replaces its previous instance instead of stacking.
        /// </summary>
        private static void RemoveExistingStep(
            List<RenreLin.Imaging.PipelineOperation> steps,
            string type)
        {
            if (steps.Count == 0)
                return;

            steps.RemoveAll(s => string.Equals(s.Type, type, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Whether repeated operations of a type accumulate is decided entirely by
        /// PipelineStepPolicy.
        /// </summary>
        private static bool IsCumulativeOperation(string type)
        {
            return RenreLin.Imaging.PipelineStepPolicy.IsCumulativeOperation(type);
        }

        /// <summary>
        /// Folds a new Erase into an Erase that is already the last step, so repeated brush strokes
        /// stay one pipeline step. Both must lack RoiX, and both modes must be the same, either
        /// White or Black, with White as the default when Mode is missing. On success the last
        /// step's parameters are changed in place and true is returned, so the caller must not
        /// append op as well.
        /// </summary>
        private static bool TryMergeEraseStep(
            List<RenreLin.Imaging.PipelineOperation> steps,
            RenreLin.Imaging.PipelineOperation op)
        {
            if (steps.Count == 0)
                return false;

            if (!op.Type.Equals("Erase", StringComparison.OrdinalIgnoreCase))
                return false;

            var last = steps[steps.Count - 1];
            if (!last.Type.Equals("Erase", StringComparison.OrdinalIgnoreCase))
                return false;

            if (op.Parameters.ContainsKey("RoiX") || last.Parameters.ContainsKey("RoiX"))
                return false;

            var mode = ReadStringParameter(op.Parameters, "Mode", "White");
            if (!mode.Equals("White", StringComparison.OrdinalIgnoreCase) &&
                !mode.Equals("Black", StringComparison.OrdinalIgnoreCase))
                return false;
            if (!mode.Equals(ReadStringParameter(last.Parameters, "Mode", "White"), StringComparison.OrdinalIgnoreCase))
                return false;

            var prevParsed = RenreLin.Imaging.Processors.EraseProcessor.FromParameters(last.Parameters);
            var nextParsed = RenreLin.Imaging.Processors.EraseProcessor.FromParameters(op.Parameters);
            // Previous strokes come first, then the new ones. A last step with 2 strokes merged
            // with an op holding 1 stroke and 1 rectangle ends with 3 strokes and one more
            // rectangle than before.
            var mergedStrokes = new List<RenreLin.Imaging.Processors.EraseStroke>(prevParsed.Strokes);
            mergedStrokes.AddRange(nextParsed.Strokes);
            var mergedRects = new List<RenreLin.Imaging.Processors.EraseRect>(prevParsed.Rectangles);
            mergedRects.AddRange(nextParsed.Rectangles);

            // The merged lists are written back as parsed stroke and rectangle objects, replacing
            // whatever form the last step's parameters held before.
            last.Parameters["Mode"] = mode;
            last.Parameters["Strokes"] = mergedStrokes;
            last.Parameters["Rectangles"] = mergedRects;
            return true;
        }

        /// <summary>
        /// Returns the value's ToString() result, or the fallback when the key is missing, the
        /// value is null, or the text is blank.
        /// </summary>
        private static string ReadStringParameter(
            Dictionary<string, object> parameters,
            string key,
            string fallback)
        {
            if (parameters.TryGetValue(key, out var raw) && raw != null)
            {
                var value = raw.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }

            return fallback;
        }

        /// <summary>
        /// Normalizes the angle into [0, 360), so -90 becomes 270 and 450 becomes 90, then wraps
        /// the bitmap in a TransformedBitmap. The result is frozen when possible so other threads
        /// can read it. A source that is not a BitmapSource, or any exception while transforming,
        /// gives null.
        /// </summary>
        private static BitmapSource? RotateBitmapSourceInMemory(ImageSource source, double angleDegrees)
        {
            if (source is not BitmapSource bitmapSource)
                return null;

            try
            {
                var normalized = angleDegrees % 360.0;
                if (normalized < 0)
                    normalized += 360.0;

                var rotate = new RotateTransform(normalized);
                var transformed = new TransformedBitmap(bitmapSource, rotate);
                if (transformed.CanFreeze)
                    transformed.Freeze();
                return transformed;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Applies one operation to the current target pages. It records the step in each page's
        /// JSON with undo, processes the images under _fastTransformGate on a background thread,
        /// and then refreshes the UI. Errors and cancellation are reported through StatusText and
        /// are not rethrown.
        /// </summary>
        private async Task ApplyOperationOnScopeAsync(RenreLin.Imaging.PipelineOperation op)
        {
            // A page, a project and a batch must all be selected; otherwise nothing happens.
            if (SelectedPage == null || SelectedProject == null || SelectedBatch == null) return;

            // Inject ROI bounds if there is an active selection
            if ((op.Type.Equals("Crop", StringComparison.OrdinalIgnoreCase) ||
                 op.Type.Equals("AutoCrop", StringComparison.OrdinalIgnoreCase) ||
                 op.Type.Equals("ExpandCanvas", StringComparison.OrdinalIgnoreCase) ||
                 op.Type.Equals("CanvasExpand", StringComparison.OrdinalIgnoreCase) ||
                 op.Type.Equals("PadMargins", StringComparison.OrdinalIgnoreCase) ||
                 op.Type.Equals("Rotate", StringComparison.OrdinalIgnoreCase) ||
                 op.Type.Equals("AutoRotate", StringComparison.OrdinalIgnoreCase) ||
                 op.Type.Equals("Deskew", StringComparison.OrdinalIgnoreCase) ||
                 op.Type.Equals("Resize", StringComparison.OrdinalIgnoreCase) ||
                 op.Type.Equals("AutoFix", StringComparison.OrdinalIgnoreCase)) &&
                HasActiveRoi && RoiWidth > 5 && RoiHeight > 5)
            {
                // ROI bounds are added only for geometry-type operations, and only when the active
                // selection is more than 5 units in both width and height.
                op.Parameters["RoiX"] = RoiX;
                op.Parameters["RoiY"] = RoiY;
                op.Parameters["RoiWidth"] = RoiWidth;
                op.Parameters["RoiHeight"] = RoiHeight;
            }

            // Targets are the pages ticked for processing that are not deleted. If none are
            // ticked, the selected page is used unless it is deleted, and an empty target list
            // ends the method.
            var targetPageEntities = SelectedDocumentPages?.Where(p => p.IsSelectedForProcessing && !p.IsDeleted).ToList() ?? new List<PageViewModel>();
            var targetPages = targetPageEntities.Count > 0
                ? targetPageEntities
                : (SelectedPage == null || SelectedPage.IsDeleted ? new List<PageViewModel>() : new List<PageViewModel> { SelectedPage });

            if (targetPages.Count == 0)
                return;

            // Whether the pipeline can apply this operation as a direct transform. This gates both
            // the in-memory rotate preview and the fast multi-page rotate kernel.
            var isCumulativeSingleStep = RenreLin.Imaging.ImagePipeline.CanApplyDirectTransform(op);

            // The animated preview path applies only to a rotate of exactly one target that is
            // also the selected page.
            bool isRotateOp = isCumulativeSingleStep && targetPages.Count == 1 && SelectedPage != null && targetPages[0].Id == SelectedPage.Id &&
                              op.Type.Equals("Rotate", StringComparison.OrdinalIgnoreCase);
            bool appliedInMemoryPreview = false;

            if (isRotateOp && op.Parameters.TryGetValue("Angle", out var targetAngleValue))
            {
                // Flush any pending rotate animation
                RequestFlushRotateAnimation?.Invoke();

                // The boxed angle may be a double, a float or an int. Anything else is parsed from
                // its text using invariant culture, and unparsable text becomes 0.
                double targetAngle;
                switch (targetAngleValue)
                {
                    case double d:
                        targetAngle = d;
                        break;
                    case float f:
                        targetAngle = f;
                        break;
                    case int i:
                        targetAngle = i;
                        break;
                    default:
                        targetAngle = double.TryParse(targetAngleValue?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedAngle) ? parsedAngle : 0d;
                        break;
                }

                // Normalizes the angle into [0, 360): -90 becomes 270, which the next lines
                // animate as -90, and 450 becomes 90.
                var normalizedAngle = targetAngle % 360.0;
                if (normalizedAngle < 0)
                    normalizedAngle += 360.0;

                var isQuarterTurn = Math.Abs(normalizedAngle - 90.0) < 0.01 || Math.Abs(normalizedAngle - 270.0) < 0.01;
                
                // A 270 degree turn is animated as -90 degrees
                double visualDelta = Math.Abs(normalizedAngle - 270.0) < 0.01 ? -90.0 : normalizedAngle;

                var targetVm = targetPages[0];
                // When true, this flag suppresses the busy flags and status text and later selects
                // SyncRotatedPageInUIAsync as the refresh path. It is set only when the processed
                // view is showing and a preview image exists.
                appliedInMemoryPreview = !IsShowingOriginal && PreviewImageSource != null;

                // Accumulate the in-memory thumbnail rotation
                targetVm.InMemoryThumbnailRotation = ((targetVm.InMemoryThumbnailRotation + visualDelta) % 360.0 + 360.0) % 360.0;
                
                var previewCommitted = false;

                // Play the rotate animation and wait for it to finish
                if (Math.Abs((double)visualDelta) > 0.01 && RequestPlayRotateAnimation != null)
                {
                    // The animation's completion callback resolves this task.
                    // RunContinuationsAsynchronously keeps the rest of this method from running
                    // inline inside that callback.
                    var animTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    RequestPlayRotateAnimation(visualDelta, () =>
                    {
                        animTcs.TrySetResult(true);
                    });
                    
                    // Safety timeout wait so pipeline synchronization doesn't hang if animation UI is disabled
                    await Task.WhenAny(animTcs.Task, Task.Delay(180));
                }
                else
                {
                    previewCommitted = true;
                }
            }

            // The busy flags and the start-of-operation status are shown only when no in-memory
            // preview already gave feedback.
            if (!appliedInMemoryPreview)
            {
                StatusText = LocalizationService.Instance.Format("ScvI.T079", op.Type);
                IsScanning = true;
                IsImageProcessing = true;
            }

            // The local source is linked through CreateLinkedOperationCts. The resulting token
            // covers the gate wait, the repository calls and the processing, and both sources are
            // disposed when the method ends.
            using var localImgCts = new CancellationTokenSource();
            using var linkedImgCts = CreateLinkedOperationCts(localImgCts);
            var imgCt = linkedImgCts.Token;

            try
            {
                // Files go under the scan profile's storage path when it is set and the directory
                // exists; otherwise under the project's storage path.
                var storagePath = !string.IsNullOrEmpty(SelectedScanProfile?.StoragePath) && Directory.Exists(SelectedScanProfile?.StoragePath) ? SelectedScanProfile!.StoragePath : SelectedProject.StoragePath;
                var batchCode = SelectedBatch.Code;

                // Unlike the tool parameter helpers, this lookup is not wrapped, so a failure here
                // ends up in the generic error status below.
                var procProfile = GetProcessingProfileForSelectedScanProfile();

                // Đánh dấu thao tác thủ công (ngoại trừ AutoFix)
                if (!op.Type.Equals("AutoFix", StringComparison.OrdinalIgnoreCase))
                {
                    // Every operation except AutoFix is marked manual in its own parameters, and
                    // that flag is serialized into the page's step JSON.
                    op.Parameters["IsManual"] = true;
                }

                // Process background task with DETACHED scope to bypass EF Core persistent modified states!
                await _fastTransformGate.WaitAsync(imgCt);
                try
                {
                    // The gate is taken before this try, so Release in the finally runs only after
                    // a successful acquire. A cancelled wait surfaces as
                    // OperationCanceledException in the outer catch.
                    await Task.Run(async () =>
                    {
                        if (targetPages.Count > 1)
                        {
                            var pushRows = new List<(Guid PageId, string State)>();
                            bool isRotateOperation = op.Type.Equals("Rotate", StringComparison.OrdinalIgnoreCase);
                            float? angle = null;

                            // The angle is re-read as a float from its invariant-culture text.
                            // Unparsable text leaves it null, which rules out the fast rotate
                            // kernel.
                            if (isRotateOperation && op.Parameters.TryGetValue("Angle", out var angleObj))
                            {
                                if (float.TryParse(angleObj?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedAngle))
                                {
                                    angle = parsedAngle;
                                }
                            }

                            var hasFastRotateKernel = isRotateOperation && angle.HasValue &&
                                                     RenreLin.Imaging.ImagePipeline.CanApplyDirectTransform(op);

                            // Step JSON and undo entries are built for every target before any
                            // image work, so the new steps exist even if the later processing
                            // fails. This runs inside Task.Run.
                            foreach (var target in targetPages)
                            {
                                var stateJson = ExtractProcessingState(target);
                                pushRows.Add((target.Id, stateJson));
                            }

                            // Batch update all steps JSON in single transaction
                            using (var scope = _scopeFactory.CreateScope())
                            {
                                var repo = scope.ServiceProvider.GetRequiredService<RenreLin.Domain.Interfaces.IPageRepository>();
                                // All targets' step JSON is written in one repository call, using
                                // a scope that is disposed before the image work starts.
                                await repo.BatchUpdateStepsJsonByPageIdsAsync(pushRows, imgCt);
                            }

                            // Fast rotation runs in chunks of 15 pages processed in parallel, and
                            // each chunk finishes before the next one starts; 40 pages give chunks
                            // of 15, 15 and 10.
                            if (isCumulativeSingleStep && isRotateOperation && angle.HasValue && hasFastRotateKernel)
                            {
                                // Fast lossless 90/180/270 rotation
                                const int chunkSize = 15;
                                for (int i = 0; i < targetPages.Count; i += chunkSize)
                                {
                                    var chunk = targetPages.Skip(i).Take(chunkSize).ToList();
                                    var tasks = chunk.Select(p =>
                                        Task.Run(() => ProcessFastPreviewStepAsync("Rotate", p.FilePath, storagePath, batchCode, angle: angle.Value), imgCt)
                                    ).ToList();
                                    await Task.WhenAll(tasks);
                                }
                            }
                            else
                            {
                                // Page entities are loaded 50 IDs at a time, so 120 targets take
                                // three queries of 50, 50 and 20.
                                var pagesWithImages = new List<RenreLin.Domain.Entities.Page>();
                                using (var scope = _scopeFactory.CreateScope())
                                {
                                    var pageRepo = scope.ServiceProvider.GetRequiredService<RenreLin.Domain.Interfaces.IPageRepository>();
                                    var imgService = scope.ServiceProvider.GetRequiredService<RenreLin.Application.Services.ImageProcessingService>();
                                    int pageSize = 50;
                                    for (int i = 0; i < targetPages.Count; i += pageSize)
                                    {
                                        var ids = targetPages.Skip(i).Take(pageSize).Select(tp => tp.Id).ToList();
                                        var pagesChunk = await pageRepo.GetByIdsAsync(ids, imgCt);
                                        pagesWithImages.AddRange(pagesChunk);
                                    }

                                    foreach (var page in pagesWithImages)
                                    {
                                        // Each page's colour mode is resolved before processing so
                                        // the batch output keeps it.
                                        page.ColorMode = ResolvePagePreservedColorMode(page, null);
                                    }

                                    // Chèn DPI của trang cho các thao tác phụ thuộc DPI
                                    ApplyDpiDependentParameters(op, pagesWithImages.FirstOrDefault() ?? new RenreLin.Domain.Entities.Page(), procProfile);

                                    // The operation is shared by every page, so the DPI added just
                                    // above comes from the first loaded page only. When nothing
                                    // was loaded it comes from an empty Page, which falls back to
                                    // the profile's ScanDpi or 300.
                                    RenreLin.Application.Services.ImageProcessingService.ApplyLosslessOperationsBatch(pagesWithImages, new[] { op }, storagePath, batchCode, imgService, imgCt);
                                }
                            }
                        }
                        else
                        {
                            // Single Mat in-memory fast path
                            var targetPageVm = targetPages[0];

                            // The single-page path uses its own scope and re-reads the page from
                            // the repository, so the pipeline runs against current database values
                            // instead of tracked view-model state.
                            using var scope = _scopeFactory.CreateScope();
                            var pageRepo = scope.ServiceProvider.GetRequiredService<RenreLin.Domain.Interfaces.IPageRepository>();
                            var imgService = scope.ServiceProvider.GetRequiredService<RenreLin.Application.Services.ImageProcessingService>();

                            // If the page no longer exists in the repository, nothing is processed
                            // and the UI refresh still follows.
                            var latestPage = await pageRepo.GetByIdAsync(targetPageVm.Id, imgCt);
                            if (latestPage != null)
                            {
                                ApplyDpiDependentParameters(op, latestPage, procProfile);
                                // The new step list is written onto the entity, and then the whole
                                // stored pipeline is re-run with QC off and direct last-step
                                // application disabled.
                                var stateJson = ExtractProcessingState(targetPageVm);
                                latestPage.ProcessingStepsJson = stateJson;
                                latestPage.ColorMode = ResolvePagePreservedColorMode(latestPage, null);
                                
                                // Chèn DPI của trang cho các thao tác phụ thuộc DPI
                                ApplyDpiDependentParameters(op, latestPage, procProfile);

                                var pipelineRes = await imgService.ProcessPageAsync(
                                    latestPage,
                                    storagePath,
                                    batchCode,
                                    procProfile,
                                    runQc: false,
                                    ct: imgCt,
                                    allowDirectLastStep: false);

                                // On failure, the message of the first failing step, or a fixed
                                // message, is thrown. The outer catch shows it in StatusText.
                                if (!pipelineRes.Success)
                                {
                                    var failedStep = pipelineRes.StepResults.FirstOrDefault(r => !r.Success);
                                    throw new InvalidOperationException(failedStep?.Message ?? "Pipeline xử lý ảnh thất bại.");
                                }
                            }
                        }
                    });
                }
                finally
                {
                    _fastTransformGate.Release();
                }

                // With more than five targets, the cache-busting stamp is renewed and every
                // thumbnail and processed-file cache entry is invalidated. The batch is then
                // reloaded from the database, and the previous selection is restored by ID; it
                // becomes null if that page is no longer listed.
                if (targetPages.Count > 5)
                {
                    // Mass processing - invalidate all caches and reload grid
                    _previewVersionStamp = DateTime.UtcNow.Ticks;
                    foreach (var vm in targetPages)
                    {
                        ImageCacheConverter.InvalidateCache(vm.ThumbnailPath);
                        ImageCacheConverter.InvalidateCache(vm.ProcessedFilePath);
                        ImageCacheConverter.InvalidateCache(vm.Page.ThumbnailPath);
                        ImageCacheConverter.InvalidateCache(vm.Page.ProcessedFilePath);
                    }

                    var currentSelectedId = SelectedPage.Id;

                    // Reload pages from DB
                    var selectedBatchId = SelectedBatch.Id;
                    
                    await LoadPagesAsync(selectedBatchId);
                    
                    SelectedPage = Pages.FirstOrDefault(p => p.Id == currentSelectedId);
                    OnPropertyChanged(nameof(PagePreviewSource));
                    LoadPreviewImageAsync();
                }
                else if (appliedInMemoryPreview && targetPages.Count == 1)
                {
                    // Solo in-memory handled.
                    await SyncRotatedPageInUIAsync(targetPages[0].Id);
                }
                else
                {
                    // Refresh each processed page in the UI
                    foreach (var vm in targetPages)
                    {
                        // Up to five pages are refreshed one after another. The preview context is
                        // shown only for the selected page, and only when an in-memory preview was
                        // applied.
                        bool showInCtx = appliedInMemoryPreview && vm.Id == SelectedPage?.Id;
                        await RefreshSinglePageInUIAsync(vm.Id, showInCtx);
                    }
                }

                // The success status is skipped after an in-memory preview, matching the skipped
                // start status.
                if (!appliedInMemoryPreview)
                {
                    StatusText = LocalizationService.Instance["sc2.Y03"];
                }

            }
            catch (OperationCanceledException)
            {
                StatusText = LocalizationService.Instance["Scv.S201"];
            }
            catch (Exception ex)
            {
                StatusText = LocalizationService.Instance.Format("ScvI.T080", ex.Message);
            }
            finally
            {
                // The busy flags are cleared only on the path that set them.
                if (!appliedInMemoryPreview)
                {
                    IsScanning = false;
                    IsImageProcessing = false;
                }
            }

            // Ghi thao tác op vào danh sách bước xử lý của trang, trả về JSON mới.
            string ExtractProcessingState(PageViewModel page)
            {
                // Unreadable step JSON is silently replaced by an empty list, so the page's
                // earlier steps are dropped and op becomes its only step.
                var steps = new List<RenreLin.Imaging.PipelineOperation>();
                if (!string.IsNullOrEmpty(page.ProcessingStepsJson))
                {
                    try { steps = System.Text.Json.JsonSerializer.Deserialize<List<RenreLin.Imaging.PipelineOperation>>(page.ProcessingStepsJson) ?? new List<RenreLin.Imaging.PipelineOperation>(); } catch { }
                }

                // The JSON from before this change is pushed onto the undo stack, even when it is
                // empty.
                PushUndoState(page.Id, page.ProcessingStepsJson);
                // A non-cumulative type replaces its earlier instance and moves to the end:
                // [Deskew, Contrast] plus a new Contrast gives [Deskew, Contrast(new)], if
                // Contrast is not cumulative.
                if (!IsCumulativeOperation(op.Type))
                {
                    RemoveExistingStep(steps, op.Type);
                }

                if (!TryMergeEraseStep(steps, op))
                {
                    steps.Add(op);
                }

                // The view model's JSON is updated here, and the same string is returned for the
                // database write.
                page.ProcessingStepsJson = System.Text.Json.JsonSerializer.Serialize(steps);
                return page.ProcessingStepsJson;
            }
        }

        /// <summary>
        /// Creates the page's undo stack on first use and stores null state as an empty string. It
        /// also records a matching image undo entry through PushImageUndoEntry.
        /// </summary>
        private void PushUndoState(Guid pageId, string state)
        {
            if (!_pageUndoStacks.ContainsKey(pageId))
                _pageUndoStacks[pageId] = new Stack<string>();

            _pageUndoStacks[pageId].Push(state ?? string.Empty);
            PushImageUndoEntry(pageId);

            // Limit undo depth
            while (_pageUndoStacks[pageId].Count > MaxUndoDepth)
            {
                // Stack enumeration runs newest first, so Take keeps the newest MaxUndoDepth
                // entries, and Reverse makes the constructor push the oldest first. With a depth
                // of 3, [d, c, b, a] (top d) becomes [d, c, b], still with d on top.
                var newStack = new Stack<string>(
                    _pageUndoStacks[pageId].Take(MaxUndoDepth).Reverse());
                _pageUndoStacks[pageId] = newStack;
            }

            // Clear Redo stack on new operation
            if (_pageRedoStacks.ContainsKey(pageId))
                _pageRedoStacks[pageId].Clear();
        }

        /// <summary>
        /// Needs a project and a batch. The "nothing to undo" status is shown only when
        /// TryUndoAnyAsync reports that nothing was undone.
        /// </summary>
        [RelayCommand]
        private async Task UndoImageProcessingAsync()
        {
            if (SelectedProject == null || SelectedBatch == null) return;

            if (await TryUndoAnyAsync())
                return;

            StatusText = LocalizationService.Instance["Scv.S053"];
        }

        /// <summary>
        /// The redo result is not checked, so no status is set here when nothing is redone.
        /// </summary>
        [RelayCommand]
        private async Task RedoImageProcessingAsync()
        {
            if (SelectedProject == null || SelectedBatch == null) return;

            await TryRedoAnyAsync();
        }

        /// <summary>
        /// Re-runs the full pipeline for one page from the view model's current
        /// ProcessingStepsJson, then refreshes that page in the UI. It returns true only on
        /// success; cancellation or an error returns false with a status message, and the busy
        /// flags are always cleared.
        /// </summary>
        private async Task<bool> ReprocessPageAndRefreshUIAsync(PageViewModel pageVm)
        {
            if (SelectedProject == null || SelectedBatch == null) return false;

            IsScanning = true;
            IsImageProcessing = true;
            using var localReprocCts = new CancellationTokenSource();
            using var linkedReprocCts = CreateLinkedOperationCts(localReprocCts);
            var reprocCt = linkedReprocCts.Token;

            try
            {
                // Stops before doing any work if the linked operation token is already cancelled.
                reprocCt.ThrowIfCancellationRequested();

                var storagePath = !string.IsNullOrEmpty(SelectedScanProfile?.StoragePath) && Directory.Exists(SelectedScanProfile.StoragePath)
                    ? SelectedScanProfile.StoragePath
                    : SelectedProject.StoragePath;
                var batchCode = SelectedBatch.Code;

                var procProfile = GetProcessingProfileForSelectedScanProfile();
                ResolveToolColorMode();

                // Process in background detached thread with new scope
                await Task.Run(async () =>
                {
                    using var scope = _scopeFactory.CreateScope();
                    var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();
                    var imgService = scope.ServiceProvider.GetRequiredService<RenreLin.Application.Services.ImageProcessingService>();

                    var latestPage = await pageRepo.GetByIdAsync(pageVm.Id, reprocCt);
                    if (latestPage != null)
                    {
                        // The view model's step JSON overwrites the stored entity's JSON before
                        // processing, so the view model is the source of truth for which steps
                        // run.
                        latestPage.ProcessingStepsJson = pageVm.ProcessingStepsJson;
                        latestPage.ColorMode = ResolvePagePreservedColorMode(latestPage, null);

                        var result = await imgService.ProcessPageAsync(
                            latestPage,
                            storagePath,
                            batchCode,
                            procProfile,
                            runQc: false,
                            ct: reprocCt,
                            allowDirectLastStep: false);

                        // As in the apply path, the first failing step's message is thrown and
                        // then turned into the error status by the catch below.
                        if (!result.Success)
                        {
                            var failedStep = result.StepResults.FirstOrDefault(r => !r.Success);
                            throw new InvalidOperationException(failedStep?.Message ?? "Pipeline xử lý ảnh thất bại.");
                        }
                    }
                });

                // The refresh happens only after the background work finishes, and without showing
                // the preview context.
                await RefreshSinglePageInUIAsync(pageVm.Id, false);

                StatusText = LocalizationService.Instance["Scv.S207"];
                return true;
            }
            catch (OperationCanceledException)
            {
                StatusText = LocalizationService.Instance["Scv.S193"];
                return false;
            }
            catch (Exception ex)
            {
                StatusText = LocalizationService.Instance.Format("ScvI.T081", ex.Message);
                return false;
            }
            finally
            {
                IsScanning = false;
                IsImageProcessing = false;
            }
        }
    }
}
