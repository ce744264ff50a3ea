// Stand-in for the CyriBex.Core settings module (Settings, SettingsPage, SettingsSubpage, Setting<T>, SettingPolicy, SettingsWindow): entries bound into the plug-in's BepInEx ConfigFile.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Configuration;

namespace CyriBex.Core
{
    public enum SettingPolicy { Local, Synced, ServerSync, ServerSynced, ServerLocked, ServerOnly, Host, HostAuthority, AffectsUniverse, Dynamic, Unrestricted }

    public abstract class SettingBase
    {
        public string Page { get; internal set; }
        public string Key { get; internal set; }
        public string Label { get; internal set; }
        public SettingPolicy Policy { get; internal set; }
        public bool Advanced { get; internal set; }
        public bool Hidden { get; internal set; }
        public string Group { get; internal set; }
        public string ShowOn { get; internal set; }
        public SettingBase DependsOn { get; internal set; }
        public string DependsValue { get; internal set; }
        public bool Editable => true;
        public bool ServerHasValue => true;
        public bool ServerInEffect => true;
        public event Action Changed;
        protected void RaiseChanged() => Changed?.Invoke();
        public abstract string LocalText { get; }
        public abstract bool TryWrite(string text, out string why);
    }

    public sealed class Setting<T> : SettingBase
    {
        private readonly ConfigEntry<T> _entry;
        internal Setting(ConfigEntry<T> entry) { _entry = entry; entry.SettingChanged += (s, e) => RaiseChanged(); }

        public T Value { get => _entry.Value; set => _entry.Value = value; }
        public T Default => (T)_entry.DefaultValue;
        public override string LocalText => Convert.ToString(_entry.Value, System.Globalization.CultureInfo.InvariantCulture);

        public bool TrySetLocal(T value, out string why) { why = null; Value = value; return true; }

        public override bool TryWrite(string text, out string why)
        {
            try { Value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); why = null; return true; }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { why = e.Message; return false; }
        }
    }

    public sealed class SettingsSubpage
    {
        internal SettingsSubpage(string key, string title) { Key = key; Title = title; }
        public string Key { get; }
        public string Title { get; }
        public List<SettingBase> Entries { get; } = new List<SettingBase>();
        public Setting<T> Add<T>(Setting<T> setting) { Entries.Add(setting); return setting; }
    }

    public sealed class SettingsButton
    {
        public string Key; public string Label; public string Text; public Action Press; public bool Advanced;
    }

    public sealed class SettingsPage
    {
        private readonly ConfigFile _config;
        private string _group, _showOn;
        internal SettingsPage(ConfigFile config, string key, string title) { _config = config; Name = key; Title = title; }

        public string Name { get; }
        public string Title { get; }
        public List<SettingBase> Entries { get; } = new List<SettingBase>();
        public List<SettingsSubpage> Subpages { get; } = new List<SettingsSubpage>();
        public List<SettingsButton> Buttons { get; } = new List<SettingsButton>();
        public Dictionary<string, string> Keys { get; } = new Dictionary<string, string>();

        private Setting<T> Bind<T>(string key, string label, T value, SettingPolicy policy, bool advanced, AcceptableValueBase range = null)
        {
            var setting = new Setting<T>(_config.Bind(Name, key, value, new ConfigDescription(label, range)))
            { Page = Name, Key = key, Label = label, Policy = policy, Advanced = advanced, Group = _group, ShowOn = _showOn };
            Entries.Add(setting);
            Settings.Known[Name + "." + key] = setting;
            return setting;
        }

        public Setting<bool> Toggle(string key, string label, bool value, SettingPolicy policy = SettingPolicy.Local, bool advanced = false)
            => Bind(key, label, value, policy, advanced);

        public Setting<float> Slider(string key, string label, float value, float min, float max, float step, SettingPolicy policy = SettingPolicy.Local, bool advanced = false)
            => Bind(key, label, value, policy, advanced, new AcceptableValueRange<float>(min, max));

        public Setting<string> Choice(string key, string label, string value, string[] options, SettingPolicy policy = SettingPolicy.Local, bool advanced = false)
            => Bind(key, label, value, policy, advanced);

        public Setting<string> Text(string key, string label, string value, SettingPolicy policy = SettingPolicy.Local, bool advanced = false)
            => Bind(key, label, value, policy, advanced);

        public void Key(string key, string action, string label, bool advanced) => Keys[key] = action;

        public void Button(string key, string label, string text, Action press, bool advanced = false)
            => Buttons.Add(new SettingsButton { Key = key, Label = label, Text = text, Press = press, Advanced = advanced });

        public SettingsSubpage Subpage(string key, string title, bool advanced, string description, bool open)
        {
            var sub = new SettingsSubpage(key, title);
            Subpages.Add(sub);
            return sub;
        }

        public void Hide(SettingBase setting) => setting.Hidden = true;
        public void Depends(SettingBase setting, Setting<bool> on) { setting.DependsOn = on; setting.DependsValue = "True"; }
        public void Depends(SettingBase setting, Setting<string> choice, string value) { setting.DependsOn = choice; setting.DependsValue = value; }
        public void Group(string name) => _group = name;
        public void ShowOn(string place) => _showOn = place;
    }

    public static class Settings
    {
        internal static readonly Dictionary<string, SettingBase> Known = new Dictionary<string, SettingBase>(StringComparer.Ordinal);

        public static SettingsPage Page(ConfigFile config, string key, string title) => new SettingsPage(config, key, title);

        public static SettingBase Find(string key) => Known.TryGetValue(key, out SettingBase found) ? found : null;

        // Removes stored entries whose keys match any pattern; * stands for any run of characters.
        public static int DropRetired(ConfigFile config, params string[] patterns)
        {
            var rules = new List<Regex>();
            foreach (string pattern in patterns)
                rules.Add(new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.CultureInvariant));
            var drop = new List<ConfigDefinition>();
            foreach (ConfigDefinition key in config.Keys)
                foreach (Regex rule in rules)
                    if (rule.IsMatch(key.Key)) { drop.Add(key); break; }
            foreach (ConfigDefinition key in drop) config.Remove(key);
            if (drop.Count > 0) config.Save();
            return drop.Count;
        }
    }

    public static class SettingsWindow
    {
        public static bool Write(SettingBase setting, string text)
        {
            if (!setting.TryWrite(text, out string why)) { MwLog.Warn("setting " + setting.Key + " refused: " + why); return false; }
            return true;
        }
    }
}
