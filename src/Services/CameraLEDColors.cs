/*
 * Camera LED colours; RED, not NONE, is the zero default.
 */
namespace JalveRen.Services
{
    public enum CameraLEDColors
    {
        RED,
        GREEN,
        AMBER,
        BLUE,
        NONE,
    }
}
