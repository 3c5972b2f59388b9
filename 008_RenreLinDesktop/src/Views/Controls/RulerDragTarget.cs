/*
 * Ruler drag target: nothing, or one of two margin edges.
 */
namespace RenreLin.Views.Controls
{
    public enum RulerDragTarget
    {
        None,
        MarginStart,
        MarginEnd
    }
}
