/*
 * Turns scanned page images on disk into processed output files with OpenCV, and also saves
 * archive originals, thumbnails and quick right-angle rotations or flips. Two Process overloads
 * drive the same loop: one builds a fixed-order list of steps from a profile's flag set, and the
 * other builds steps one at a time from named operations through CreateStep and the Get*Param
 * readers, optionally limited to a region of the page. Each step takes the current Mat and returns
 * the next one, its LastResult is appended to the PipelineResult, and an orientation step's
 * geometry hint is passed to a later deskew step. The successful paths end in WriteOptimizedImage,
 * which picks encoder settings from the output extension, and results reached after a load are
 * timed and sent to ImagingDiagnostics.
 */
using System.Diagnostics;
using System.Text.Json;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Imaging.Processors;
using OpenCvSharp;

namespace RenreLin.Imaging;

/// <summary>
/// Keeps no per-call state in fields; results travel in the returned PipelineResult. GeometryOracle
/// is handed to the orientation, deskew and autofix steps this class builds, except the
/// residual-skew measurement in the QC block, which passes null.
/// </summary>
public class ImagePipeline
{
    /// <summary>Optional Python/ONNX oracle — only used when local pipeline is uncertain.</summary>
    public IPageGeometryOracle? GeometryOracle { get; set; }

    /// <summary>
    /// Runs the steps switched on in the profile's EnabledSteps flags, in the fixed order set by
    /// BuildPipeline, writes the final Mat to outputPath, and copies QC metrics from the step
    /// results into the returned PipelineResult.
    /// </summary>
    public PipelineResult Process(string inputPath, string outputPath, ProcessingProfile profile)
    {
        var sw = Stopwatch.StartNew();
        var result = new PipelineResult { OriginalPath = inputPath, ProcessedPath = outputPath };

        try
        {
            // The image is always loaded as three-channel BGR whatever the source holds. An
            // unreadable or missing file gives an empty Mat rather than an exception, so it is
            // reported as a "Load Image" failure.
            using var originalMat = Cv2.ImRead(inputPath, ImreadModes.Color);
            if (originalMat.Empty())
            {
                result.Success = false;
                result.StepResults.Add(new ImageProcessingResult
                {
                    Success = false, StepName = "Load Image",
                    Message = $"Failed to load image: {inputPath}"
                });
                return result;
            }

            // Steps work on a copy. originalMat is released by its using declaration when the try
            // block exits.
            var mat = originalMat.Clone();
            var steps = BuildPipeline(profile);
            PageGeometryHint? geometryHint = null;

            // The list order matters. AutoCrop runs before orientation, and orientation runs
            // before deskew, so the hint captured below already exists when deskew is reached.
            foreach (var step in steps)
            {
                // geometryHint stays null unless an OrientationDetector ran earlier in this same
                // loop. Without it, deskew does its own analysis.
                if (step is DeskewProcessor deskew && geometryHint != null)
                    deskew.UseGeometryHint(geometryHint);

                var processed = step.Process(mat);
                result.StepResults.Add(step.LastResult);
                if (step is OrientationDetector orientation)
                    geometryHint = orientation.LastGeometryHint;
                // A step may return its input Mat or a new one. When it returns a new Mat, the
                // previous intermediate is freed here, so at most one intermediate Mat is held
                // between steps.
                if (!ReferenceEquals(processed, mat) && !ReferenceEquals(mat, originalMat))
                    mat.Dispose();
                mat = processed;
            }

            // Force Grayscale whenever binarization (b&w) is enabled
            var forceColorMode = profile.EnabledSteps.HasFlag(ImageProcessingStep.Binarization) ? ColorMode.Grayscale : ColorMode.Color;
            // With binarization on, the write is single-channel. The output extension still picks
            // the encoder, so a .jpg path gets a grayscale JPEG.
            if (!WriteOptimizedImage(outputPath, mat, forceColorMode))
            {
                mat.Dispose();
                throw new IOException($"Failed to write image: {outputPath}");
            }

            // Collect QC metrics from the step results
            result.Width = mat.Width;
            result.Height = mat.Height;
            // Each metric is taken from the first step result that reports it, in pipeline order.
            // For example, if both BlankPageDetector and a later step set BlankScore, the blank
            // detector's value wins.
            result.BlankScore = result.StepResults.FirstOrDefault(r => r.BlankScore.HasValue)?.BlankScore;
            result.IsBlankPage = result.StepResults.FirstOrDefault(r => r.IsBlankPage.HasValue)?.IsBlankPage ?? false;
            result.BlurScore = result.StepResults.FirstOrDefault(r => r.BlurScore.HasValue)?.BlurScore;
            result.DeskewAngle = result.StepResults.FirstOrDefault(r => r.DeskewAngle.HasValue)?.DeskewAngle;
            result.RotationAngle = result.StepResults.FirstOrDefault(r => r.RotationAngle.HasValue)?.RotationAngle;
            result.RotationConfidence = result.StepResults.FirstOrDefault(r => r.RotationConfidence.HasValue)?.RotationConfidence;
            result.DetectedRotation = result.StepResults.FirstOrDefault(r => r.DetectedRotation.HasValue)?.DetectedRotation;
            // Speckle and hole counts are summed over every step that reports them. The sum is 0
            // when no step does.
            result.RemovedSpeckles = result.StepResults.Where(r => r.RemovedSpeckles.HasValue)
                .Sum(r => r.RemovedSpeckles!.Value);
            result.RemovedHoles = result.StepResults.Where(r => r.RemovedHoles.HasValue)
                .Sum(r => r.RemovedHoles!.Value);
            result.IsBlankForDelete = result.StepResults.FirstOrDefault(r => r.IsBlankForDelete.HasValue)?.IsBlankForDelete ?? false;

            mat.Dispose();
            result.Success = true;
        }
        catch (Exception ex)
        {
            // Any exception lands here: a failed read, a throwing step, or the IOException above.
            // Only the message is kept, as a "Pipeline" step result, and Success becomes false.
            result.Success = false;
            result.StepResults.Add(new ImageProcessingResult
            {
                Success = false, StepName = "Pipeline",
                Message = ex.Message
            });
        }

        // This is reached after success or after a caught exception. The empty-load branch returns
        // earlier, without a duration or a diagnostics record.
        result.TotalDuration = sw.Elapsed;
        ImagingDiagnostics.RecordPipeline(result);
        return result;
    }

    #region Exports

    /// <summary>
    /// Grayscale scans map to lossless PNG. Every other mode maps to JPEG.
    /// </summary>
    public static string GetOptimalScanExtension(ColorMode colorMode) => colorMode == ColorMode.Grayscale ? ".png" : ".jpg";

    /// <summary>
    /// Picks the file extension for a processed page. A gray result always becomes PNG; otherwise
    /// the original extension is kept unless it is one JPEG replaces.
    /// </summary>
    public static string ResolveProcessedExtension(
        string originalFilePath,
        ColorMode colorMode,
        IReadOnlyCollection<PipelineOperation>? operations = null)
    {
        // This only matters for a mode that is neither Color nor Grayscale: such a page is stored
        // as PNG only if an operation named Binarization or b&w, in any case, is present. Null
        // operations and null types are ignored.
        var hasBinarization = colorMode != ColorMode.Color
            && operations != null
            && operations.Any(op => op?.Type != null &&
                (op.Type.Equals("Binarization", StringComparison.OrdinalIgnoreCase) ||
                    op.Type.Equals("b&w", StringComparison.OrdinalIgnoreCase)));

        if (colorMode == ColorMode.Grayscale || hasBinarization)
            return ".png";

        // Worked examples in Color mode: "scan.tif" gives ".jpg", "page.BMP" gives ".jpg",
        // "photo.jpeg" keeps ".jpeg", and a path with no extension gives ".jpg".
        var ext = Path.GetExtension(originalFilePath);
        return string.IsNullOrWhiteSpace(ext) ||
               ext.Equals(".bmp", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".tif", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".tiff", StringComparison.OrdinalIgnoreCase)
            ? ".jpg"
            : ext;
    }

    /// <summary>
    /// Writes a Mat to disk and returns OpenCV's ImWrite result, so a false return means the
    /// encoder refused or failed. Callers turn false into an IOException or a failed save.
    /// </summary>
    public static bool WriteOptimizedImage(
        string outputPath,
        Mat mat,
        ColorMode colorMode = ColorMode.Color,
        bool isOriginalArchive = false)
    {
        // The parent directory is created first, so an output path into a new folder does not
        // fail. A bare file name has no parent and skips this step.
        var parent = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(parent))
            Directory.CreateDirectory(parent);

        Mat? matToWrite = null;
        try
        {
            var source = mat;
            // Only three-channel input is converted when a non-Color mode is asked for.
            // One-channel and four-channel Mats are written as they are. The caller's Mat is never
            // changed, because the gray copy is a separate Mat freed in finally.
            if (colorMode != ColorMode.Color && mat.Channels() == 3)
            {
                matToWrite = new Mat();
                Cv2.CvtColor(mat, matToWrite, ColorConversionCodes.BGR2GRAY);
                source = matToWrite;
            }

            var ext = Path.GetExtension(outputPath);
            if (ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
            {
                // Archive originals get quality 95 and processed pages get 93. The same value is
                // used for the overall, luma and chroma settings, and JpegOptimize asks the
                // encoder for optimized Huffman tables.
                var quality = isOriginalArchive ? 95 : 93;
                return Cv2.ImWrite(outputPath, source, new[]
                {
                    new ImageEncodingParam(ImwriteFlags.JpegQuality, quality),
                    new ImageEncodingParam(ImwriteFlags.JpegLumaQuality, quality),
                    new ImageEncodingParam(ImwriteFlags.JpegChromaQuality, quality),
                    new ImageEncodingParam(ImwriteFlags.JpegOptimize, 1)
                });
            }

            // Level 3 is a middle setting on OpenCV's 0–9 PNG compression scale. It trades file
            // size for speed and does not affect pixel values.
            if (ext.Equals(".png", StringComparison.OrdinalIgnoreCase))
            {
                return Cv2.ImWrite(outputPath, source, new[]
                {
                    new ImageEncodingParam(ImwriteFlags.PngCompression, 3)
                });
            }

            // WebP quality follows the same split: 95 for archives and 92 otherwise.
            if (ext.Equals(".webp", StringComparison.OrdinalIgnoreCase))
            {
                var quality = isOriginalArchive ? 95 : 92;
                return Cv2.ImWrite(outputPath, source, new[]
                {
                    new ImageEncodingParam(ImwriteFlags.WebPQuality, quality)
                });
            }

            // Any other extension, such as .tif or .bmp, is written with OpenCV's default settings
            // for the encoder that the extension selects.
            return Cv2.ImWrite(outputPath, source);
        }
        finally
        {
            matToWrite?.Dispose();
        }
    }

    /// <summary>Save BOTH original + thumb in ONE decode pass — zero re-read from disk.</summary>
    public bool SaveScannedOriginalAndThumbnail(
        string tempSourcePath,
        byte[] rawImageData,
        string targetOriginalPath,
        string thumbnailDir,
        ColorMode colorMode,
        out string? thumbnailPath,
        int maxThumbDimension = 200)
    {
        // thumbnailPath is set before any return, so it is null on every path that does not
        // produce a thumbnail.
        thumbnailPath = null;
        var parent = Path.GetDirectoryName(targetOriginalPath);
        if (!string.IsNullOrEmpty(parent))
            Directory.CreateDirectory(parent);

        // In non-Color mode, the decode itself drops to one channel. The later write therefore
        // needs no color conversion.
        var imreadMode = colorMode == ColorMode.Color ? ImreadModes.Color : ImreadModes.Grayscale;
        Mat? mat = null;

        try
        {
            // A temp file that exists on disk takes priority over the in-memory bytes.
            // rawImageData is decoded only when no such file is present.
            if (!string.IsNullOrEmpty(tempSourcePath) && File.Exists(tempSourcePath))
            {
                mat = Cv2.ImRead(tempSourcePath, imreadMode);
            }
            else if (rawImageData != null && rawImageData.Length > 0)
            {
                mat = Cv2.ImDecode(rawImageData, imreadMode);
            }

            if (mat is not null && !mat.Empty())
            {
                // isOriginalArchive selects the higher JPEG and WebP quality. The format comes
                // from targetOriginalPath's extension, not from the source's.
                if (!WriteOptimizedImage(targetOriginalPath, mat, colorMode, isOriginalArchive: true))
                    return false;

                // Thumbnail errors are swallowed. A failed thumbnail leaves thumbnailPath null but
                // still reports the original as saved.
                if (!string.IsNullOrWhiteSpace(thumbnailDir))
                {
                    try
                    {
                        thumbnailPath = GenerateThumbnailFromMat(mat, targetOriginalPath, thumbnailDir, maxThumbDimension);
                    }
                    catch
                    {
                        thumbnailPath = null;
                    }
                }

                return true;
            }

            // Reached only when neither source decoded. The file or the bytes are then stored byte
            // for byte without re-encoding, so colorMode and quality do not apply.
            if (!string.IsNullOrEmpty(tempSourcePath) && File.Exists(tempSourcePath))
            {
                File.Copy(tempSourcePath, targetOriginalPath, overwrite: true);
                return true;
            }

            if (rawImageData != null && rawImageData.Length > 0)
            {
                File.WriteAllBytes(targetOriginalPath, rawImageData);
                return true;
            }

            // The method returns false when the optimized write fails or when there is no usable
            // source at all.
            return false;
        }
        finally
        {
            mat?.Dispose();
        }
    }

    /// <summary>From memory Mat — no disk re-read.</summary>
    public string GenerateThumbnailFromMat(Mat img, string imagePathForNaming, string thumbnailDir, int maxDimension = 200)
    {
        // Returns an empty string instead of writing anything when given an empty Mat.
        if (img.Empty())
            return string.Empty;

        Directory.CreateDirectory(thumbnailDir);
        // The thumbnail is always a JPEG named after the source's base name. For example,
        // "page01.png" becomes "page01_thumb.jpg" inside thumbnailDir.
        var thumbName = Path.GetFileNameWithoutExtension(imagePathForNaming) + "_thumb.jpg";
        var thumbPath = Path.Combine(thumbnailDir, thumbName);

        var thumbImageParams = new[]
        {
            new ImageEncodingParam(ImwriteFlags.JpegQuality, 85),
            new ImageEncodingParam(ImwriteFlags.JpegOptimize, 1)
        };

        // The scale fits the longer side to maxDimension. For example, 2480×3508 with 200 gives a
        // scale of 200/3508 ≈ 0.057, which produces 141×200. Math.Max(1, …) keeps extreme aspect
        // ratios from rounding a side down to 0.
        var scale = maxDimension / (double)Math.Max(img.Width, img.Height);
        // Images already within maxDimension are never enlarged. A scale of 1.0 or more writes the
        // original size.
        if (scale < 1.0)
        {
            var newSize = new Size(
                Math.Max(1, (int)Math.Round(img.Width * scale)),
                Math.Max(1, (int)Math.Round(img.Height * scale)));
            using var resized = new Mat();
            // Area interpolation averages the source pixels under each output pixel, which suits
            // large reductions like this one.
            Cv2.Resize(img, resized, newSize, interpolation: InterpolationFlags.Area);
            Cv2.ImWrite(thumbPath, resized, thumbImageParams);
        }
        else
        {
            Cv2.ImWrite(thumbPath, img, thumbImageParams);
        }

        return thumbPath;
    }

    public string GenerateThumbnail(string imagePath, string thumbnailDir, int maxDimension = 200)
    {
        // Reads the image from disk in color, then delegates. An unreadable file gives the same
        // empty-string result as an empty Mat.
        using var img = Cv2.ImRead(imagePath, ImreadModes.Color);
        if (img.Empty())
            return string.Empty;
        return GenerateThumbnailFromMat(img, imagePath, thumbnailDir, maxDimension);
    }

    #endregion

    #region Pipeline Building

    /// <summary>
    /// The order is fixed by the code below, not by the order of bits in the flag value. Each
    /// enabled flag adds exactly one step, and no flags give an empty list, so Process only
    /// re-encodes the image.
    /// </summary>
    private List<IImageProcessingStep> BuildPipeline(ProcessingProfile profile)
    {
        var steps = new List<IImageProcessingStep>();

        if (profile.EnabledSteps.HasFlag(ImageProcessingStep.AutoCrop))
            steps.Add(new AutoCropProcessor());

        // The profile's minimum confidence is passed through, so the detector rotates only when
        // its confidence reaches that value, under the detector's own rule.
        if (profile.EnabledSteps.HasFlag(ImageProcessingStep.DetectOrientation))
            steps.Add(new OrientationDetector(profile.ScanDpi, profile.OrientationMinConfidence, GeometryOracle));

        // No fixed angle is passed, so the deskew angle is always measured and bounded by
        // MaxDeskewAngle.
        if (profile.EnabledSteps.HasFlag(ImageProcessingStep.Deskew))
            steps.Add(new DeskewProcessor(profile.MaxDeskewAngle, null, GeometryOracle));

        // Hole sizes and margins are given in millimetres together with ScanDpi, and the scope is
        // always set to Both.
        if (profile.EnabledSteps.HasFlag(ImageProcessingStep.HolePunchRemoval))
            steps.Add(new HolePunchRemovalProcessor(
                profile.HoleDiameterMmMin,
                profile.HoleDiameterMmMax,
                profile.HoleMarginMm,
                profile.ScanDpi,
                HoleDetectionScope.Both));

        if (profile.EnabledSteps.HasFlag(ImageProcessingStep.Despeckle))
            steps.Add(new DespeckleProcessor(
                profile.DespeckleMaxAreaAt300Dpi,
                profile.DespeckleMaxDimAt300Dpi,
                profile.ScanDpi));

        if (profile.EnabledSteps.HasFlag(ImageProcessingStep.Denoise))
            steps.Add(new DenoiseProcessor(profile.DenoiseStrength));

        if (profile.EnabledSteps.HasFlag(ImageProcessingStep.Contrast))
            steps.Add(new ContrastProcessor(profile.ContrastAlpha, profile.ContrastBeta));

        if (profile.EnabledSteps.HasFlag(ImageProcessingStep.Binarization))
            steps.Add(new BinarizationProcessor(profile.BinarizationMethod, profile.BinarizationThreshold));

        // Blank detection runs after binarization and contrast, so it sees the processed page
        // rather than the raw scan.
        if (profile.EnabledSteps.HasFlag(ImageProcessingStep.BlankPageDetection))
            steps.Add(new BlankPageDetector(profile.BlankPageThreshold, profile.BlankPageDeleteThreshold, profile.ScanDpi));

        if (profile.EnabledSteps.HasFlag(ImageProcessingStep.Quality))
            steps.Add(new QualityAnalyzer(profile.BlurThreshold));

        return steps;
    }

    /// <summary>
    /// Runs caller-supplied operations in the given order, with optional per-operation regions. It
    /// can append QC measurements and then writes the result in a color mode chosen from colorMode
    /// and the operation types.
    /// </summary>
    public PipelineResult Process(string inputPath, string outputPath, List<PipelineOperation> operations, bool runQcAnalysis = false, int dpi = 300, ColorMode colorMode = ColorMode.Color)
    {
        var sw = Stopwatch.StartNew();
        var result = new PipelineResult { OriginalPath = inputPath, ProcessedPath = outputPath };

        try
        {
            // The image is loaded as single-channel only when colorMode is not Color and every
            // operation is in ChannelSafeOperations. Otherwise it is loaded as BGR.
            using var originalMat = Cv2.ImRead(inputPath, ResolveImreadMode(colorMode, operations));
            if (originalMat.Empty())
            {
                result.Success = false;
                result.StepResults.Add(new ImageProcessingResult
                {
                    Success = false,
                    StepName = "Load Image",
                    Message = $"Failed to load image: {inputPath}"
                });
                return result;
            }

            var mat = originalMat.Clone();

            PageGeometryHint? geometryHint = null;
            var deskewApplied = false;
            // Operations run strictly in list order. Duplicates run again each time they appear.
            foreach (var op in operations)
            {
                // In Color mode, Binarization and Grayscale operations are recorded as successful
                // but skipped, unless their ForceColorTransform parameter is true. This keeps the
                // page in color.
                if (colorMode == ColorMode.Color
                    && op?.Type != null
                    && (op.Type.Equals("Binarization", StringComparison.OrdinalIgnoreCase)
                        || op.Type.Equals("Grayscale", StringComparison.OrdinalIgnoreCase))
                    && !IsForceColorTransform(op))
                {
                    result.StepResults.Add(new ImageProcessingResult
                    {
                        Success = true,
                        StepName = op.Type,
                        Message = "Bỏ qua bước trắng/đen để giữ ảnh màu (Color)."
                    });
                    continue;
                }

                // Unknown types and a LayerComposite without OverlayPath yield null and are
                // skipped without any step result.
                var step = CreateStep(op);
                if (step != null)
                {
                    // These operations always apply to the whole image, even when ROI keys are
                    // present.
                    if (!(op.Type.Equals("crop", StringComparison.OrdinalIgnoreCase) ||
                        op.Type.Equals("autocrop", StringComparison.OrdinalIgnoreCase) ||
                        op.Type.Equals("expandcanvas", StringComparison.OrdinalIgnoreCase) ||
                        op.Type.Equals("canvasexpand", StringComparison.OrdinalIgnoreCase) ||
                        op.Type.Equals("padmargins", StringComparison.OrdinalIgnoreCase) ||
                        op.Type.Equals("rotate", StringComparison.OrdinalIgnoreCase) ||
                        op.Type.Equals("autorotate", StringComparison.OrdinalIgnoreCase) ||
                        op.Type.Equals("deskew", StringComparison.OrdinalIgnoreCase) ||
                        op.Type.Equals("resize", StringComparison.OrdinalIgnoreCase) ||
                        op.Type.Equals("autofix", StringComparison.OrdinalIgnoreCase)))
                    {
                        // All four ROI keys must be present for the region path. Their values are
                        // read by GetIntParam, so unparseable values become 0 and give an empty
                        // rectangle.
                        if (op.Parameters.TryGetValue("RoiX", out var roiXObj) &&
                            op.Parameters.TryGetValue("RoiY", out var roiYObj) &&
                            op.Parameters.TryGetValue("RoiWidth", out var roiWObj) &&
                            op.Parameters.TryGetValue("RoiHeight", out var roiHObj))
                        {
                            // Any exception in the region path is swallowed. Execution then falls
                            // through, and the step runs on the whole image below.
                            try
                            {
                                var roiX = GetIntParam(op.Parameters, "RoiX", 0);
                                var roiY = GetIntParam(op.Parameters, "RoiY", 0);
                                var roiW = GetIntParam(op.Parameters, "RoiWidth", 0);
                                var roiH = GetIntParam(op.Parameters, "RoiHeight", 0);

                                var imgBounds = new Rect(0, 0, mat.Width, mat.Height);
                                var explicitRect = new Rect(roiX, roiY, roiW, roiH);
                                // The ROI is clipped to the image. For example, on a 1000×800
                                // page, (900, 700, 300, 300) intersects to (900, 700, 100, 100).
                                var targetRoi = explicitRect.Intersect(imgBounds);

                                // Clipped regions 5 pixels or less in either side are treated as
                                // absent, and the step then runs on the whole image.
                                if (targetRoi.Width > 5 && targetRoi.Height > 5)
                                {
                                    // A region covering the full image, such as (0, 0, 1000, 800)
                                    // on a 1000×800 page, also falls through to whole-image
                                    // processing.
                                    if (targetRoi.Width < mat.Width || targetRoi.Height < mat.Height)
                                    {
                                        using var crop = new Mat(mat, targetRoi).Clone();
                                        // The step sees only a cloned copy of the region, so its
                                        // size and channel assumptions apply to the crop, not to
                                        // the page.
                                        var processedCrop = step.Process(crop);
                                        result.StepResults.Add(step.LastResult);
                                        
                                        if (processedCrop != null && !processedCrop.Empty())
                                        {
                                            using var converted = new Mat();
                                            // The processed crop is brought back to the page's
                                            // channel count before pasting. For example,
                                            // binarizing a region of a BGR page returns one
                                            // channel, which is expanded to gray BGR.
                                            if (processedCrop.Channels() != mat.Channels())
                                            {
                                                if (mat.Channels() == 3 && processedCrop.Channels() == 1)
                                                    Cv2.CvtColor(processedCrop, converted, ColorConversionCodes.GRAY2BGR);
                                                else if (mat.Channels() == 1 && processedCrop.Channels() == 3)
                                                    Cv2.CvtColor(processedCrop, converted, ColorConversionCodes.BGR2GRAY);
                                                else
                                                    processedCrop.CopyTo(converted);
                                            }
                                            else
                                            {
                                                processedCrop.CopyTo(converted);
                                            }
                                            
                                            // A step that changed the crop's size is resized back
                                            // with linear interpolation, so the region's footprint
                                            // on the page never changes.
                                            if (converted.Size() == targetRoi.Size)
                                            {
                                                // dst is a header over the page's own pixels, so
                                                // CopyTo writes straight into mat. No new page Mat
                                                // is created.
                                                using (var dst = new Mat(mat, targetRoi)) converted.CopyTo(dst);
                                            }
                                            else
                                            {
                                                using var resized = new Mat();
                                                Cv2.Resize(converted, resized, targetRoi.Size, 0, 0, InterpolationFlags.Linear);
                                                using var dst = new Mat(mat, targetRoi);
                                                resized.CopyTo(dst);
                                            }
                                            processedCrop.Dispose();
                                        }
                                        // continue skips the whole-image run below. The region
                                        // result already replaced that part of mat in place.
                                        continue;
                                    }
                                }
                            }
                            catch { }
                        }
                    }

                    // deskewApplied records that a deskew step ran. The QC block then skips the
                    // separate residual-skew measurement.
                    if (step is DeskewProcessor deskew)
                    {
                        deskewApplied = true;
                        if (geometryHint != null) deskew.UseGeometryHint(geometryHint);
                    }

                    // This is the same hand-off and release rule as the profile-driven loop: a
                    // newly returned Mat replaces the current one and the old intermediate is
                    // freed.
                    var processed = step.Process(mat);
                    result.StepResults.Add(step.LastResult);
                    if (step is OrientationDetector orientation)
                        geometryHint = orientation.LastGeometryHint;
                    if (!ReferenceEquals(processed, mat) && !ReferenceEquals(mat, originalMat))
                        mat.Dispose();
                    mat = processed;
                }
            }

            // Collect metrics reported by the executed steps
            result.BlankScore ??= result.StepResults.FirstOrDefault(r => r.BlankScore.HasValue)?.BlankScore;
            // IsBlankPage and IsBlankForDelete keep their defaults unless some step reported them.
            // The first reporting step wins.
            if (result.StepResults.Any(r => r.IsBlankPage.HasValue))
                result.IsBlankPage = result.StepResults.First(r => r.IsBlankPage.HasValue).IsBlankPage ?? false;
            if (result.StepResults.Any(r => r.IsBlankForDelete.HasValue))
                result.IsBlankForDelete = result.StepResults.First(r => r.IsBlankForDelete.HasValue).IsBlankForDelete ?? false;
            result.DeskewAngle ??= result.StepResults.FirstOrDefault(r => r.DeskewAngle.HasValue)?.DeskewAngle;
            result.BlurScore ??= result.StepResults.FirstOrDefault(r => r.BlurScore.HasValue)?.BlurScore;

            // All three rotation fields come from the same first result that has a confidence or a
            // detected rotation, so the angle and its confidence stay paired.
            var rotationResult = result.StepResults.FirstOrDefault(r => r.RotationConfidence.HasValue || r.DetectedRotation.HasValue);
            if (rotationResult != null)
            {
                result.RotationAngle ??= rotationResult.RotationAngle;
                result.RotationConfidence ??= rotationResult.RotationConfidence;
                result.DetectedRotation ??= rotationResult.DetectedRotation;
            }

            // Counts are summed over every step, region runs included, because each run appends
            // its own LastResult.
            result.RemovedSpeckles = result.StepResults.Where(r => r.RemovedSpeckles.HasValue)
                .Sum(r => r.RemovedSpeckles!.Value);
            result.RemovedHoles = result.StepResults.Where(r => r.RemovedHoles.HasValue)
                .Sum(r => r.RemovedHoles!.Value);

            // Automatically append non-destructive QC steps if requested
            if (runQcAnalysis)
            {
                // Measure residual skew if DeskewProcessor is not present
                if (!deskewApplied)
                {
                    try
                    {
                        // This only measures the remaining tilt of the final image: MeasureSkew is
                        // called with a 15° bound and no oracle, and the image is not changed.
                        var skewProc = new DeskewProcessor(15.0, null, null);
                        result.ResidualSkewAngle = skewProc.MeasureSkew(mat);
                    }
                    catch
                    {
                        result.ResidualSkewAngle = null;
                    }
                }

                // Blank page detection
                if (result.BlankScore == null)
                {
                    // Fallback blank detection uses 97 and 98.5, the same defaults CreateStep uses
                    // for a "blankpage" operation. It runs only when no step produced a
                    // BlankScore.
                    var blankProc = new BlankPageDetector(threshold: 97, deleteThreshold: 98.5, dpi: dpi);
                    blankProc.Process(mat);
                    result.BlankScore = blankProc.LastResult.BlankScore;
                    result.IsBlankPage = blankProc.LastResult.IsBlankPage ?? false;
                    result.IsBlankForDelete = blankProc.LastResult.IsBlankForDelete ?? false;
                }

                // Blur detection
                var qualityProc = new QualityAnalyzer(blurThreshold: 50.0);
                // Blur is always measured on the final image with threshold 50, and it replaces
                // any BlurScore from an earlier step.
                qualityProc.Process(mat);
                result.BlurScore = qualityProc.LastResult.BlurScore;

                // Text orientation detection
                if (result.DetectedRotation == null)
                {
                    // The detector gets a clone, so any rotation it applies does not touch mat.
                    // The rotated output is discarded by the using declaration, and only its
                    // result fields are kept.
                    var orientationProc = new OrientationDetector(dpi, minConfidenceToRotate: 0.85, GeometryOracle);
                    using var procCheck = orientationProc.Process(mat.Clone());
                    result.RotationAngle ??= orientationProc.LastResult.RotationAngle;
                    result.RotationConfidence ??= orientationProc.LastResult.RotationConfidence;
                    result.DetectedRotation = orientationProc.LastResult.DetectedRotation;
                }

                // Color, contrast & borders check
                var gray = new Mat();
                // The contrast and border check adds an informational step result only. It changes
                // no result flags.
                try
                {
                    if (mat.Channels() > 1)
                        Cv2.CvtColor(mat, gray, ColorConversionCodes.BGR2GRAY);
                    else
                        mat.CopyTo(gray);

                    // The standard deviation of gray levels measures contrast. A value below 25 on
                    // the 0–255 scale is labelled low contrast.
                    Cv2.MeanStdDev(gray, out _, out var stddev);
                    var hasBorders = CheckForBorders(gray);
                    var lowContrast = stddev.Val0 < 25.0;

                    result.StepResults.Add(new ImageProcessingResult
                    {
                        Success = true,
                        StepName = "Contrast & Border Check",
                        Message = $"Contrast StdDev: {stddev.Val0:F1} (Low contrast: {lowContrast}), Borders detected: {hasBorders}",
                        Duration = TimeSpan.Zero
                    });
                }
                finally
                {
                    gray.Dispose();
                }
            }

            // Quyết định màu sắc ghi file cuối cùng
            var finalColorMode = colorMode;
            // A non-Color request is lifted back to Color when any LayerComposite operation is
            // present. Otherwise the requested mode is kept.
            if (finalColorMode != ColorMode.Color)
            {
                var hasComposite = operations.Any(op => op?.Type != null && op.Type.Equals("LayerComposite", StringComparison.OrdinalIgnoreCase));
                if (hasComposite)
                {
                    // Dải màu gốc (Raw Layer) + Nét đen thêm (Balanced/Gray-LUT)
                    finalColorMode = ColorMode.Color;
                }
            }

            // On failure, mat is released before throwing, and the catch below records the
            // IOException message.
            if (!WriteOptimizedImage(outputPath, mat, finalColorMode))
            {
                mat.Dispose();
                throw new IOException($"Failed to write image: {outputPath}");
            }

            // Width and Height are read before disposal, because they describe the written image,
            // which may differ from the input after crop, resize or rotate.
            result.Width = mat.Width;
            result.Height = mat.Height;
            mat.Dispose();
            result.Success = true;
        }
        catch (Exception ex)
        {
            // Failures record only the exception message. Metrics gathered before the failure stay
            // in the result, but Success is false.
            result.Success = false;
            result.StepResults.Add(new ImageProcessingResult
            {
                Success = false,
                StepName = "Pipeline",
                Message = ex.Message
            });
        }

        // Both success and caught exceptions reach this line. The empty-load branch returns
        // earlier without timing or diagnostics.
        result.TotalDuration = sw.Elapsed;
        ImagingDiagnostics.RecordPipeline(result);
        return result;
    }

    // ── Direct Transform Fast-Path for Rotate/Crop on disk images ───────────

    public static bool CanApplyDirectTransform(PipelineOperation op)
    {
        // Decides whether an operation can take the single-step path of ApplyDirectTransform. Only
        // Flip and right-angle Rotate without region keys qualify.
        if (op == null || string.IsNullOrWhiteSpace(op.Type)) return false;

        // Any ROI key rules the operation out, because ApplyDirectTransform always processes the
        // whole image.
        if (op.Parameters != null)
        {
            if (op.Parameters.ContainsKey("RoiX") || op.Parameters.ContainsKey("RoiY") || 
                op.Parameters.ContainsKey("RoiWidth") || op.Parameters.ContainsKey("RoiHeight"))
            {
                return false;
            }
        }

        // Here a missing Expand counts as false. Rotate is accepted only when Expand is absent or
        // false.
        if (op.Type.Equals("Rotate", StringComparison.OrdinalIgnoreCase))
        {
            var parameters = op.Parameters ?? new Dictionary<string, object>();
            var expand = GetBoolParam(parameters, "Expand", defaultValue: false);
            if (expand) return false;

            var angle = GetDoubleParam(parameters, "Angle", 0);
            // The normalization maps any angle into [0, 360). For example, -90 gives (-90 + 360) %
            // 360 = 270 and is accepted, 45 is rejected, and 359.995 is within 0.01 of 360 and is
            // accepted.
            var normalized = ((angle % 360) + 360) % 360;
            return Math.Abs(normalized - 0) < 0.01 ||
                   Math.Abs(normalized - 90) < 0.01 ||
                   Math.Abs(normalized - 180) < 0.01 ||
                   Math.Abs(normalized - 270) < 0.01 ||
                   Math.Abs(normalized - 360) < 0.01;
        }

        // Flip always qualifies, whatever its Direction.
        if (op.Type.Equals("Flip", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Applies one operation to a file as it is, without the Process loop, QC or ROI handling, and
    /// optionally writes a thumbnail from the same in-memory result.
    /// </summary>
    public PipelineResult ApplyDirectTransform(string inputPath, string outputPath, PipelineOperation op, ColorMode colorMode, string? thumbnailDir, out string? thumbnailPath, int maxThumbDimension = 200)
    {
        thumbnailPath = null;
        var sw = Stopwatch.StartNew();
        var result = new PipelineResult { OriginalPath = inputPath, ProcessedPath = outputPath };

        try
        {
            // Unchanged keeps the file's own channel count and bit depth, so gray files stay
            // one-channel.
            using var originalMat = Cv2.ImRead(inputPath, ImreadModes.Unchanged);
            if (originalMat.Empty())
            {
                result.Success = false;
                result.StepResults.Add(new ImageProcessingResult
                {
                    Success = false, StepName = "Load Image", Message = $"Failed to load image: {inputPath}"
                });
                return result;
            }

            var mat = originalMat;
            Mat? bgrMat = null;
            Mat? matToDispose = null;

            try
            {
                // Alpha is dropped for four-channel images, because the writer and the steps
                // expect one or three channels.
                if (originalMat.Channels() == 4)
                {
                    bgrMat = new Mat();
                    Cv2.CvtColor(originalMat, bgrMat, ColorConversionCodes.BGRA2BGR);
                    mat = bgrMat;
                }

                // An operation CreateStep cannot build is reported as an unsupported direct
                // transform, and Success is false.
                var step = CreateStep(op);
                if (step == null)
                {
                    result.Success = false;
                    result.StepResults.Add(new ImageProcessingResult
                    {
                        Success = false, StepName = op.Type, Message = $"Unsupported direct transform operation: {op.Type}"
                    });
                    return result;
                }

                matToDispose = step.Process(mat);
                result.StepResults.Add(step.LastResult);

                var effectiveColorMode = colorMode;
                // A non-Color request is overridden when the output has color channels and
                // ImageColorModeDetector classifies the input file as Color. A color page is
                // therefore not flattened by a plain rotate or flip.
                if (effectiveColorMode != ColorMode.Color && matToDispose.Channels() >= 3)
                {
                    var inputMode = ImageColorModeDetector.Detect(inputPath);
                    if (inputMode == ColorMode.Color)
                        effectiveColorMode = ColorMode.Color;
                }

                // The throw is caught by the outer catch after the finally block below has
                // released the intermediate Mats.
                if (!WriteOptimizedImage(outputPath, matToDispose, effectiveColorMode))
                    throw new IOException($"Failed to write image: {outputPath}");

                // Like the save path, a thumbnail failure is swallowed and does not fail the
                // transform.
                if (!string.IsNullOrWhiteSpace(thumbnailDir))
                {
                    try
                    {
                        thumbnailPath = GenerateThumbnailFromMat(matToDispose, outputPath, thumbnailDir, maxThumbDimension);
                    }
                    catch
                    {
                        thumbnailPath = null;
                    }
                }

                result.Width = matToDispose.Width;
                result.Height = matToDispose.Height;
                result.Success = true;
            }
            finally
            {
                // The step output is freed only when it is a new Mat. When the step returned its
                // input, that Mat is bgrMat or originalMat, and each of those has its own release.
                if (matToDispose != null)
                {
                    if (!ReferenceEquals(matToDispose, mat) && !ReferenceEquals(matToDispose, originalMat))
                    {
                        matToDispose.Dispose();
                    }
                }
                bgrMat?.Dispose();
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.StepResults.Add(new ImageProcessingResult
            {
                Success = false, StepName = "DirectTransform", Message = ex.Message
            });
        }

        result.TotalDuration = sw.Elapsed;
        ImagingDiagnostics.RecordPipeline(result);
        return result;
    }

    /// <summary>
    /// This overload is the same as the full version without a thumbnail: it passes a null
    /// directory and discards the out path.
    /// </summary>
    public PipelineResult ApplyDirectTransform(string inputPath, string outputPath, PipelineOperation op, ColorMode colorMode = ColorMode.Color) =>
        ApplyDirectTransform(inputPath, outputPath, op, colorMode, null, out _, 200);

    /// <summary>
    /// Names the operations allowed to run on a one-channel page. Matching ignores case. Any
    /// operation outside this set makes ResolveImreadMode load the image in color.
    /// </summary>
    private static readonly HashSet<string> ChannelSafeOperations = new(StringComparer.OrdinalIgnoreCase)
    {
        "autocrop", "blankpage", "blankpagedetection", "autorotate", "rotate",
        "deskew", "holepunch", "removeholepunch", "holepunchremoval",
        "despeckle", "denoise", "contrast", "brightness", "brightnesscontrast",
        "binarization", "b&w", "crop", "expandcanvas", "canvasexpand", "padmargins",
        "resize", "flip", "erase", "autofix"
    };

    /// <summary>
    /// Chooses how Process decodes the input. Color mode or a null list always loads BGR.
    /// </summary>
    private static ImreadModes ResolveImreadMode(ColorMode colorMode, List<PipelineOperation>? operations)
    {
        if (colorMode == ColorMode.Color || operations == null)
            return ImreadModes.Color;

        // For example, ["deskew", "despeckle"] loads Grayscale, while adding "sharpen" or an
        // operation with a null type loads Color. An empty list loads Grayscale, because the loop
        // never returns.
        foreach (var op in operations)
        {
            if (op?.Type == null || !ChannelSafeOperations.Contains(op.Type))
                return ImreadModes.Color;
        }

        return ImreadModes.Grayscale;
    }

    /// <summary>
    /// Reads the ForceColorTransform flag in any of three forms: a bool, a JSON true, or text that
    /// bool.TryParse accepts, such as "True". Anything else, including a missing key, counts as
    /// false.
    /// </summary>
    private static bool IsForceColorTransform(PipelineOperation op)
    {
        if (op.Parameters == null || !op.Parameters.TryGetValue("ForceColorTransform", out var raw) || raw == null)
            return false;

        return raw switch
        {
            bool b => b,
            JsonElement el => el.ValueKind == JsonValueKind.True,
            _ => bool.TryParse(raw.ToString(), out var b2) && b2
        };
    }

    /// <summary>
    /// Checks for dark page edges by averaging a left strip and a right strip, each 5% of the width
    /// and the full height. Either mean below 50 on a 0–255 scale reports borders.
    /// </summary>
    private bool CheckForBorders(Mat gray)
    {
        // Images narrower or shorter than 20 pixels give a strip size of 0, and the method reports
        // no borders.
        var borderWidth = (int)(gray.Width * 0.05);
        var borderHeight = (int)(gray.Height * 0.05);

        if (borderWidth <= 0 || borderHeight <= 0)
            return false;

        // The Mat is a view over the gray image's pixels, so Mean reads without copying. Both
        // views are released by using.
        using var topBorder = new Mat(gray, new Rect(0, 0, borderWidth, gray.Height));
        var topMean = topBorder.Mean().Val0;

        using var rightBorder = new Mat(gray, new Rect(gray.Width - borderWidth, 0, borderWidth, gray.Height));
        var rightMean = rightBorder.Mean().Val0;

        return topMean < 50 || rightMean < 50;
    }

    #endregion

    #region Dynamic Step Factory

    /// <summary>
    /// Maps an operation's Type, ignoring case, to a new configured step. Missing parameters fall
    /// back to the defaults written below. It returns null for unknown types, and Process then
    /// skips those operations.
    /// </summary>
    private IImageProcessingStep? CreateStep(PipelineOperation op)
    {
        // Synonyms share one case, for example "b&w" and "binarization", or "negative" and
        // "invert". They build identical steps.
        switch (op.Type.ToLower())
        {
            case "crop":
                var x = GetIntParam(op.Parameters, "X", 0);
                var y = GetIntParam(op.Parameters, "Y", 0);
                var width = GetIntParam(op.Parameters, "Width", 100);
                var height = GetIntParam(op.Parameters, "Height", 100);
                var fill = GetStringParam(op.Parameters, "FillColor", "White");
                return new CropProcessor(x, y, width, height, fill);

            case "expandcanvas":
            case "canvasexpand":
            case "padmargins":
                var left = GetIntParam(op.Parameters, "Left", 0);
                var top = GetIntParam(op.Parameters, "Top", 0);
                var right = GetIntParam(op.Parameters, "Right", 0);
                var bottom = GetIntParam(op.Parameters, "Bottom", 0);
                var expandFill = GetStringParam(op.Parameters, "FillColor", "White");
                return new CanvasExpandProcessor(left, top, right, bottom, expandFill);

            case "autocrop":
                return new AutoCropProcessor();

            case "rotate":
                var rotateAngle = GetDoubleParam(op.Parameters, "Angle", 0);
                // Expand defaults to true here, while CanApplyDirectTransform treats a missing
                // Expand as false.
                var expand = GetBoolParam(op.Parameters, "Expand", true);
                return new ManualRotateProcessor(rotateAngle, expand);

            case "autorotate":
                var deskewDpi = GetIntParam(op.Parameters, "Dpi", 300);
                var minConfidence = GetDoubleParam(op.Parameters, "MinConfidence", 0.75);
                return new OrientationDetector(deskewDpi, minConfidence, GeometryOracle);

            case "deskew":
                var maxAngle = GetDoubleParam(op.Parameters, "MaxAngle", 15.0);
                // A fixed angle is used only when the Angle key exists. Otherwise deskew measures
                // the angle itself, bounded by MaxAngle.
                double? fixedAngle = op.Parameters.ContainsKey("Angle") ? GetDoubleParam(op.Parameters, "Angle", 0) : null;
                return new DeskewProcessor(maxAngle, fixedAngle, GeometryOracle);

            case "resize":
                var targetWidth = GetIntParam(op.Parameters, "Width", 1000);
                var targetHeight = GetIntParam(op.Parameters, "Height", 1000);
                var keepAspect = GetBoolParam(op.Parameters, "KeepAspectRatio", true);
                return new ResizeProcessor(targetWidth, targetHeight, keepAspect);

            case "brightness":
            case "contrast":
            case "brightnesscontrast":
                var alpha = GetDoubleParam(op.Parameters, "Contrast", 1.0);
                var beta = GetDoubleParam(op.Parameters, "Brightness", 0.0);
                return new BrightnessContrastProcessor(alpha, beta);

            case "grayscale":
                return new GrayscaleProcessor();

            case "binarization":
            case "b&w":
                var method = GetStringParam(op.Parameters, "Method", "Otsu");
                var threshold = GetIntParam(op.Parameters, "Threshold", 128);
                return new BinarizationProcessor(method, threshold);

            case "sharpen":
                var strength = GetDoubleParam(op.Parameters, "Strength", 1.0);
                return new SharpenProcessor(strength);

            case "denoise":
                var denoiseStrength = GetIntParam(op.Parameters, "Strength", 3);
                return new DenoiseProcessor(denoiseStrength);

            case "removebackground":
            case "backgroundsmoothing":
                return new RemoveBackgroundProcessor();

            case "removeborder":
            case "borderremoval":
                return new RemoveBorderProcessor();

            case "autoenhance":
                return new AutoEnhanceProcessor(clipLimit: 2.0);

            case "autofix":
                var autoDpi = GetIntParam(op.Parameters, "Dpi", 300);
                return new AutoFixProcessor(GeometryOracle, autoDpi);

            case "erase":
                return EraseProcessor.FromParameters(op.Parameters);

            // A LayerComposite needs an overlay file path. Without one, the operation is dropped
            // by returning null.
            case "layercomposite":
                var overlayPath = GetStringParam(op.Parameters, "OverlayPath", string.Empty);
                if (string.IsNullOrWhiteSpace(overlayPath))
                    return null;
                var blendMode = GetStringParam(op.Parameters, "BlendMode", "Normal");
                var opacity = GetDoubleParam(op.Parameters, "Opacity", 1.0);
                return new LayerCompositeProcessor(overlayPath, blendMode, opacity);

            case "layeradjust":
                var mode = GetStringParam(op.Parameters, "Mode", "Grayscale");
                return new LayerAdjustProcessor(mode);

            case "flip":
                var direction = GetStringParam(op.Parameters, "Direction", "Horizontal");
                // Direction is parsed into FlipDirection ignoring case. An unknown name falls back
                // to Horizontal instead of failing.
                var flipEnum = Enum.TryParse<FlipDirection>(direction, true, out var parsedFlip) ? parsedFlip : FlipDirection.Horizontal;
                return new FlipProcessor(flipEnum);

            case "negative":
            case "invert":
                return new InvertProcessor();

            case "colordropout":
            case "dropout":
                var dropoutColor = GetStringParam(op.Parameters, "Color", "Red");
                var dropoutEnum = Enum.TryParse<DropoutColor>(dropoutColor, true, out var parsedDropout) ? parsedDropout : DropoutColor.Red;
                var tolerance = GetIntParam(op.Parameters, "Tolerance", 30);
                return new ColorDropoutProcessor(dropoutEnum, tolerance);

            case "holepunch":
            case "holepunchremoval":
            case "removeholepunch":
                return HolePunchRemovalProcessor.FromParameters(op.Parameters);

            case "lineremoval":
            case "removelines":
                var minLength = GetIntParam(op.Parameters, "MinLength", 40);
                var horizontal = GetBoolParam(op.Parameters, "Horizontal", true);
                var vertical = GetBoolParam(op.Parameters, "Vertical", true);
                return new LineRemovalProcessor(minLength, horizontal, vertical);

            case "despeckle":
                var maxArea = GetIntParam(op.Parameters, "MaxArea", 25);
                var maxDim = GetIntParam(op.Parameters, "MaxDim", 7);
                var despeckleDpi = GetIntParam(op.Parameters, "Dpi", 300);
                var despeckle = new DespeckleProcessor(maxArea, maxDim, despeckleDpi);
                despeckle.SetProtectedZones(ParseProtectedZoneRects(op.Parameters));
                return despeckle;

            case "descreen":
            case "moire":
                return new DescreenProcessor(3);

            case "blankpagedetection":
            case "blankpage":
                var blankThreshold = GetIntParam(op.Parameters, "Threshold", 97);
                var blankDeleteThreshold = GetDoubleParam(op.Parameters, "DeleteThreshold", 98.5);
                var blankDpi = GetIntParam(op.Parameters, "Dpi", 300);
                return new BlankPageDetector(blankThreshold, blankDeleteThreshold, blankDpi);

            case "watermark":
            case "imprinter":
                // Without a Text parameter, the imprint is the local date and time at the moment
                // the step is built.
                var text = GetStringParam(op.Parameters, "Text", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                var pos = GetStringParam(op.Parameters, "Position", "BottomRight");
                var posEnum = Enum.TryParse<WatermarkPosition>(pos, true, out var parsed) ? parsed : WatermarkPosition.BottomRight;
                var opacityWm = GetDoubleParam(op.Parameters, "Opacity", 0.6);
                var fontScale = GetDoubleParam(op.Parameters, "FontScale", 1.0);
                return new WatermarkProcessor(text, posEnum, opacityWm, null, fontScale);

            case "whitebalance":
            case "colorcalibration":
                return new ColorCalibrationProcessor();

            case "autocolor":
            case "autocolorzone":
                return new AutoColorZoneProcessor(colorThreshold: 15.0);

            // Returning null lets callers skip an unknown operation in Process or report it as
            // unsupported in ApplyDirectTransform.
            default:
                return null;
        }
    }

    /// <summary>
    /// Accepts the numeric shapes that arrive from code or from deserialized JSON. A missing key or
    /// an unconvertible value returns defaultValue.
    /// </summary>
    private static int GetIntParam(Dictionary<string, object> parameters, string key, int defaultValue)
    {
        if (parameters.TryGetValue(key, out var val))
        {
            if (val is int i) return i;
            if (val is long l) return (int)l;
            // Math.Round uses round-half-to-even by default, so 2.5 gives 2 and 3.5 gives 4.
            if (val is double d) return (int)Math.Round(d);
            if (val is float f) return (int)Math.Round(f);
            if (val is string s && int.TryParse(s, out var parsed)) return parsed;
            if (val is JsonElement je)
            {
                if (je.ValueKind == JsonValueKind.Number)
                {
                    // A JSON number 12.6 fails as Int32 and Int64, then reads as a double and
                    // rounds to 13. The string "12.6" fails int.TryParse and falls through to the
                    // default.
                    if (je.TryGetInt32(out var intVal)) return intVal;
                    if (je.TryGetInt64(out var longVal)) return (int)longVal;
                    if (je.TryGetDouble(out var doubleVal)) return (int)Math.Round(doubleVal);
                }
                if (je.ValueKind == JsonValueKind.String && int.TryParse(je.GetString(), out var stringVal)) return stringVal;
            }
        }
        return defaultValue;
    }

    /// <summary>
    /// Integers widen to double. Strings are parsed with the invariant culture, so a dot is always
    /// the decimal separator.
    /// </summary>
    private static double GetDoubleParam(Dictionary<string, object> parameters, string key, double defaultValue)
    {
        if (parameters.TryGetValue(key, out var val))
        {
            if (val is double d) return d;
            if (val is float f) return f;
            if (val is int i) return i;
            if (val is long l) return l;
            // NumberStyles.Any also accepts leading or trailing whitespace, signs and exponents,
            // for example " 1.5e1 " gives 15.
            if (val is string s && double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed)) return parsed;
            if (val is JsonElement je)
            {
                if (je.ValueKind == JsonValueKind.Number && je.TryGetDouble(out var doubleVal)) return doubleVal;
                if (je.ValueKind == JsonValueKind.String && double.TryParse(je.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var stringVal)) return stringVal;
            }
        }
        return defaultValue;
    }

    /// <summary>
    /// Only real booleans, JSON true or false, or text accepted by bool.TryParse count. A JSON
    /// string "true" is not handled and returns the default.
    /// </summary>
    private static bool GetBoolParam(Dictionary<string, object> parameters, string key, bool defaultValue)
    {
        if (parameters.TryGetValue(key, out var val))
        {
            if (val is bool b) return b;
            // bool.TryParse ignores case, so "TRUE" and "false" both parse.
            if (val is string s && bool.TryParse(s, out var parsed)) return parsed;
            if (val is JsonElement je)
            {
                if (je.ValueKind == JsonValueKind.True) return true;
                if (je.ValueKind == JsonValueKind.False) return false;
            }
        }
        return defaultValue;
    }

    /// <summary>
    /// Non-string values fall back to ToString, so an int 5 becomes "5". A JSON null gives null
    /// from GetString, and the default is returned instead.
    /// </summary>
    private static string GetStringParam(Dictionary<string, object> parameters, string key, string defaultValue)
    {
        if (parameters.TryGetValue(key, out var val))
        {
            if (val is string s) return s;
            // A JSON string element yields its text.
            if (val is JsonElement je) return je.GetString() ?? defaultValue;
            return val.ToString() ?? defaultValue;
        }
        return defaultValue;
    }

    /// <summary>
    /// No ProtectedZones parameter, or an empty one, means no protected zones, returned as null.
    /// Any other text is parsed as JSON by HolePunchRemovalProcessor.
    /// </summary>
    private static IReadOnlyList<Rect>? ParseProtectedZoneRects(Dictionary<string, object> parameters)
    {
        var json = GetStringParamStatic(parameters, "ProtectedZones");
        return string.IsNullOrEmpty(json)
            ? null
            : HolePunchRemovalProcessor.ParseProtectedZonesJson(json);
    }

    /// <summary>
    /// Unlike GetStringParam, this reader never calls ToString. It returns a value only for real
    /// strings or JSON string elements, and an empty string otherwise.
    /// </summary>
    private static string GetStringParamStatic(Dictionary<string, object> parameters, string key)
    {
        if (parameters.TryGetValue(key, out var val))
        {
            if (val is string s) return s;
            if (val is JsonElement je && je.ValueKind == JsonValueKind.String) return je.GetString() ?? string.Empty;
        }
        return string.Empty;
    }

    #endregion
}
