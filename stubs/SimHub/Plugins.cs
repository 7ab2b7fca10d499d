// Stand-in for SimHub's plugin SDK (SimHub.Plugins): SimHub can't be had here. Holds only the
// members the plugin calls; the host side (a test) sets property values and the storage root.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    public class PluginManager
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        private readonly Dictionary<string, Action<PluginManager, string>> _actions = new Dictionary<string, Action<PluginManager, string>>();

        /// <summary>The folder under which common storage paths and settings live.</summary>
        public string StorageRoot { get; set; } = Path.Combine(Path.GetTempPath(), "SimHubStandIn");

        public ToastManager ToastManager { get; } = new ToastManager();

        public void SetPropertyValue(string name, object value)
        {
            lock (_properties) _properties[name] = value;
        }

        public object GetPropertyValue(string name)
        {
            lock (_properties) return _properties.TryGetValue(name, out var v) ? v : null;
        }

        public string GetCommonStoragePath(bool createParent, params string[] parts)
        {
            var all = new string[parts.Length + 1];
            all[0] = StorageRoot;
            Array.Copy(parts, 0, all, 1, parts.Length);
            string path = Path.Combine(all);
            if (createParent) Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        internal void AddAction(string name, Action<PluginManager, string> action)
        {
            lock (_actions) _actions[name] = action;
        }

        /// <summary>Fires an action registered by name, as a mapped button would.</summary>
        public bool TriggerAction(string name)
        {
            Action<PluginManager, string> action;
            lock (_actions) if (!_actions.TryGetValue(name, out action)) return false;
            action(this, name);
            return true;
        }
    }

    public class ToastManager
    {
        public void ShowInformation(string message) => global::Logging.Current.Info("Toast: " + message);
    }

    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameReaderCommon.GameData data);
    }

    public interface IWPFSettings
    {
        System.Windows.Controls.Control GetWPFSettingsControl(PluginManager pluginManager);
    }

    public interface IWPFSettingsV2 : IWPFSettings
    {
        System.Windows.Media.ImageSource PictureIcon { get; }
        string LeftMenuTitle { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginNameAttribute : Attribute { public PluginNameAttribute(string name) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginDescriptionAttribute : Attribute { public PluginDescriptionAttribute(string description) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAuthorAttribute : Attribute { public PluginAuthorAttribute(string author) { } }

    public static class PluginExtensions
    {
        public static void AddAction(this IPlugin plugin, string name, Action<PluginManager, string> action)
            => plugin.PluginManager.AddAction(name, action);

        public static T ReadCommonSettings<T>(this IPlugin plugin, string name, Func<T> defaultFactory)
        {
            string path = SettingsPath(plugin, name);
            if (!File.Exists(path)) return defaultFactory();
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? defaultFactory();
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string name, T value)
            => File.WriteAllText(SettingsPath(plugin, name), JsonConvert.SerializeObject(value, Formatting.Indented));

        private static string SettingsPath(IPlugin plugin, string name)
            => plugin.PluginManager.GetCommonStoragePath(true, "PluginsData", name + ".json");
    }
}
