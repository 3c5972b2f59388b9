/*
 * Lists six placement choices: four corners, the center and a diagonal.
 */
using OpenCvSharp;

namespace RenreLin.Imaging.Processors;

public enum WatermarkPosition { TopLeft, TopRight, BottomLeft, BottomRight, Center, Diagonal }
