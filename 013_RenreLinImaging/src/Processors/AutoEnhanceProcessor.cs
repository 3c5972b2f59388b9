/*
 * Boosts local contrast with CLAHE (contrast-limited adaptive histogram equalisation). A colour
 * input is converted to Lab, only the lightness channel is equalised, and the result is converted
 * back to BGR; a single-channel input is equalised directly. Success returns a new Mat. On any
 * exception the caller gets a clone of the input, and LastResult records Success false with the
 * exception message.
 */
using OpenCvSharp;
using System.Diagnostics;

namespace RenreLin.Imaging.Processors;

public class AutoEnhanceProcessor : IImageProcessingStep
{
    public ImageProcessingResult LastResult { get; private set; } = new();
    /// <summary>
    /// Clip limit handed to CLAHE: it caps how far each tile's histogram may be stretched, so
    /// higher values give stronger contrast and more amplified noise.
    /// </summary>
    private readonly double _clipLimit;

    public AutoEnhanceProcessor(double clipLimit = 2.0)
    {
        _clipLimit = clipLimit;
    }

    public string Name => "Auto Enhance";

    public Mat Process(Mat input)
    {
        var sw = Stopwatch.StartNew();
        Mat output = new Mat();
        try
        {
            // With an 8x8 grid, the image is equalised in 64 separate tiles that are blended at
            // their borders.
            using var clahe = Cv2.CreateCLAHE(_clipLimit, new Size(8, 8));

            if (input.Channels() > 1)
            {
                using var lab = new Mat();
                Cv2.CvtColor(input, lab, ColorConversionCodes.BGR2Lab);
                
                // Tách các kênh L a b
                Mat[] labChannels = Cv2.Split(lab);
                
                // Áp dụng CLAHE cho kênh L (Lightness channel)
                using var cl = new Mat();
                clahe.Apply(labChannels[0], cl);
                cl.CopyTo(labChannels[0]);
                
                // Gộp lại và chuyển về BGR
                Cv2.Merge(labChannels, lab);
                Cv2.CvtColor(lab, output, ColorConversionCodes.Lab2BGR);
                
                // Merge has already copied these channel Mats into lab, so they are released here.
                foreach (var m in labChannels) m.Dispose();
            }
            else
            {
                // Chuyển sang CLAHE trực tiếp trên ảnh xám
                clahe.Apply(input, output);
            }

            LastResult = new ImageProcessingResult { Success = true, StepName = Name, Duration = sw.Elapsed, Message = "Quality auto-enhanced" };
            return output;
        }
        catch (Exception ex)
        {
            output = input.Clone();
            LastResult = new ImageProcessingResult { Success = false, StepName = Name, Duration = sw.Elapsed, Message = ex.Message };
            return output;
        }
    }
}
