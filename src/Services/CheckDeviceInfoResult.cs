/*
 * Outcomes of checking a device's info, with OK first as the zero default.
 */
namespace JalveRen.Services
{
    public enum CheckDeviceInfoResult
    {
        OK,
        Unauthorized,
        OKButGetTokenFailed,
        LoginWithTokenFailed,
        UnknownModelID,
        CatchUnknownException,
        Timeout,
        RootPasswordNotChanged,
        ConnectionFailed,
    }
}
