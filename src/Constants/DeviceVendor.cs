namespace JalveRen.Constants
{
    /// <summary>
    /// Lower-cased, the names are the cloud's vendor ids.
    /// </summary>
    public enum DeviceVendor
    {
        AXIS,
        CANON,
        VIVOTEK,
        IPRO,
    }
}
