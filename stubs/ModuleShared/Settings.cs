// Stand-in for AMP's SDK (ModuleShared): setting stores and the choices offered for a setting.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;

namespace ModuleShared
{
    public abstract class SettingStore
    {
        /// <summary>
        /// The store's sections, by field name
        /// </summary>
        public Dictionary<string, SettingSectionStore> Sections => GetType().GetFields()
            .Where(f => typeof(SettingSectionStore).IsAssignableFrom(f.FieldType))
            .ToDictionary(f => f.Name, f => (SettingSectionStore)f.GetValue(this));
    }

    public abstract class SettingSectionStore
    {
        /// <summary>
        /// The section's settings that have a friendlyNameKey, as that key and the setting's current value
        /// </summary>
        public Dictionary<string, object> GetTaggedValues()
        {
            return GetType().GetFields()
                .Select(f => (Field: f, Key: f.GetCustomAttribute<WebSettingAttribute>()?.FriendlyNameKey))
                .Where(s => s.Key != null)
                .ToDictionary(s => s.Key, s => s.Field.GetValue(this));
        }
    }

    public static class SelectionSources
    {
        /// <summary>
        /// The addresses a server can be bound to: any, or one of this machine's own
        /// </summary>
        public static List<string> IPSelectionSource()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address.ToString())
                .Prepend(IPAddress.Any.ToString())
                .ToList();
        }
    }
}
