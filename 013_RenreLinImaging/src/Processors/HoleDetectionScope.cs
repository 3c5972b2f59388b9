/*
 * Selects which region kinds hole detection covers; Both is the zero value.
 */
namespace RenreLin.Imaging.Processors;

public enum HoleDetectionScope
{
    Both = 0,
    EdgesOnly = 1,
    CornersOnly = 2,
    TearsOnly = 3,
    All = 4
}
