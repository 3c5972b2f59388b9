using OpenCvSharp;

namespace RenreLin.Imaging.Processors;

/// <summary>Paso de procesamiento de imágenes encadenable en el pipeline.</summary>
public interface IImageProcessingStep
{
    string      Name { get; }
    /// <summary>
    /// Returns a Mat so one step's output can be passed as the next step's input.
    /// </summary>
    Mat         Process(Mat input);
    ImageProcessingResult LastResult { get; }
}
