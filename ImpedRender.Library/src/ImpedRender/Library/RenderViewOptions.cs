/*
 * View mode: sensors alone or the full 2D rendering.
 */
namespace ImpedRender.Library
{
    public enum RenderViewOptions
    {
        SensorsOnly,
        Full2D
    }
}
