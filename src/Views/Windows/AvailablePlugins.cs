/*
 * Plugins offered in the window; PeopleCounter is the only member.
 */
namespace JalveRen.Views.Windows
{
    using JalveRen.Models;

    //プラグイン追加時はここも追加する必要がある
    public enum AvailablePlugins
    {
        PeopleCounter,
    }
}
