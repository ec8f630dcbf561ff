/*
 * Two kitting modes for setup: a cloud one and a local hybrid one.
 */
namespace JalveRen.Constants
{
    public enum E_KittingType
    {
        Cloud,
        LocalHybrid,
    }
}
