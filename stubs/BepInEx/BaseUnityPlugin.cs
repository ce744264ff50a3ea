// Stand-in for BepInEx's BaseUnityPlugin (the BepInEx loader is not here): a component holding its config file and log.
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)System.Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Config = new ConfigFile();
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
        }

        public PluginInfo Info { get; set; }
        public ConfigFile Config { get; set; }
        public ManualLogSource Logger { get; set; }
    }
}
