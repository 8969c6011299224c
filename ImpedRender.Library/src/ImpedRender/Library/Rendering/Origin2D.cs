/*
 * Position of a 2D origin: left-top corner or center.
 */
namespace ImpedRender.Library.Rendering
{
    public enum Origin2D
    {
        LeftTop,
        Center
    }
}
