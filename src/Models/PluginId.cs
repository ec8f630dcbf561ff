/*
 * Camera plugin identifiers, with None first and so the default.
 */
namespace JalveRen.Models
{
    /// <summary>
    /// カメラプラグイン情報
    /// </summary>
    public enum PluginId
    {
        None,
        PeopleCounter,
        ExternalAudioSource,
        ExternalAudioOutput,
    }
}
