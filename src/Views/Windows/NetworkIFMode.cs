/*
 * Network interface mode: AUTO by default, or forced to WIRED.
 */
namespace JalveRen.Views.Windows
{
    public enum NetworkIFMode
    {
        AUTO,
        WIRED,
    }
}
