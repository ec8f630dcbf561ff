/*
 * Describes plugins and caches lookups for them through one shared PluginManager. Lists of
 * available plugins are fetched from EvvoniaService for each model and plugin kind, then kept in
 * memory. Plugin files are downloaded through AwsService, checked against their hash and
 * remembered by file name, so a file that verifies is downloaded only once.
 */
using JalveRen.Services;
using JalveRen.Utils;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace JalveRen.Models
{
    public class Plugin
    {
        public static PluginManager Manager { get; } = new PluginManager();
        public PluginId    Id { get; set; }
        public System.Version Version { get; set; }
        public string      File { get; set; }
        public string      HashCode { get; set; }
    }

    public class PluginManager
    {
        /// <summary>
        /// Maps each known PluginId to its short key; any other value yields "unknown".
        /// </summary>
        public string GetPluginKey( PluginId id )
        {
            switch (id) {
            case PluginId.PeopleCounter: return "people-counter";
            case PluginId.ExternalAudioSource: return "ext-aud-src";
            case PluginId.ExternalAudioOutput: return "ext-aud-out";
            default: return "unknown";
            }
        }

        public async Task<Plugin[]> GetAvailablePluginsAsync( string modelID, PluginId pluginId)
        {
            ConcurrentDictionary<int, Plugin[]> pluginsForModel = null;
            // Reuses the model's inner cache when it exists. Only when the model is absent is a
            // new inner dictionary created and stored before the fetch.
            if ( availablePlugins.TryGetValue( modelID, out pluginsForModel ) || pluginsForModel != null )
            {
                Plugin[] plugins;
                if ( pluginsForModel.TryGetValue( (int)pluginId, out plugins ) )
                {
                    return plugins;
                }
            }
            else
            {
                pluginsForModel = new ConcurrentDictionary<int, Plugin[]>();
                availablePlugins[modelID] = pluginsForModel;
            }
            // On a miss the fetched array is cached as returned, so later calls for the same model
            // and kind return it without another fetch.
            var data = await EvvoniaService.GetPluginData( modelID, pluginId );
            pluginsForModel[(int)pluginId] = data;
            return data;
        }

        /// <summary>
        /// Get path of downloaded or previously downloaded plugin file
        /// </summary>
        public async Task<string> GetFilePathAsync( Plugin plugin )
        {
            string path;
            if ( files.TryGetValue( plugin.File, out path ) )
            {
                return path;
            }
            var result = await AwsService.DownloadPlugin( plugin.File );
            if ( result == null )
            {
                return null;
            }
            // An empty hash skips verification. A file that fails the check returns null and is
            // not cached, so the next call downloads it again.
            if ( string.IsNullOrWhiteSpace( plugin.HashCode ) || Files.CheckHash( result, plugin.HashCode ) )
            {
                files[plugin.File] = result;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Keyed by model ID, then by the PluginId cast to int.
        /// </summary>
        private readonly ConcurrentDictionary<string,ConcurrentDictionary<int,Plugin[]>> availablePlugins = new ConcurrentDictionary<string,ConcurrentDictionary<int,Plugin[]>>();
        private readonly ConcurrentDictionary<string,string>                             files = new ConcurrentDictionary<string,string>();
    }
}
