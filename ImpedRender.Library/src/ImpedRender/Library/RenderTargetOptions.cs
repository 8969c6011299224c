/*
 * Rendering target choice exposed through IGamePlatform.RenderOptions.
 */
namespace ImpedRender.Library
{
    public enum RenderTargetOptions
    {
        All,
        OffScreen,
        None
    }
}
