/*
 * Address assignment: DHCP, the zero default, or a fixed IP.
 */
namespace JalveRen.Views.Windows
{
    public enum BootProto
    {
        DHCP,
        FixedIP,
    }
}
