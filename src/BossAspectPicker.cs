/*
 * Shows a floating window with one toggle per id in BossAspectRules.Available, each bound to a
 * boolean setting that Open must find in the dictionary, or the indexer throws. A toggle writes
 * its setting through SettingsWindow.Write. Each setting's Changed event calls Refresh, which
 * resyncs every toggle's value and lock without firing callbacks. Close and a Watcher on the
 * window both unsubscribe and clear the shared static state, so reopening or an outside destroy
 * leaves no handlers behind.
 */
using System.Collections.Generic;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;

namespace CyriBex.Creatures
{
    // A small scrollable floating window with a toggle per boss aspect.
    // Toggling writes the setting directly.
    internal static class BossAspectPicker
    {
        private static KitPanel window;
        /// <summary>
        /// Static so Refresh, Close and Watcher share one map. Its keys are also the event
        /// subscriptions that must be removed.
        /// </summary>
        private static readonly Dictionary<Setting<bool>, KitToggle> Toggles = new Dictionary<Setting<bool>, KitToggle>();

        internal static void Open(IDictionary<string, Setting<bool>> settings)
        {
            // Closing first drops the old subscriptions, and keeps Add from throwing on settings
            // already in the map.
            Close();
            window = Kit.Window(Lang.T("creatures.boss_aspects", "Boss aspects"), 560);
            // Cleans up even when the window is destroyed without going through Close.
            window.gameObject.AddComponent<Watcher>();
            KitList list = Kit.List(window.Content, 520);
            foreach (string aspect in BossAspectRules.Available)
            {
                Setting<bool> setting = settings[aspect];
                KitToggle toggle = Kit.Toggle(list.Content, BossAspectRules.Names(aspect), setting.Value,
                    on => { SettingsWindow.Write(setting, on ? "true" : "false"); Refresh(); });
                MutationTooltip.AttachAspect(toggle.gameObject, aspect);
                Toggles.Add(setting, toggle);
                setting.Changed += Refresh;
            }
            Kit.Button(window.Content, Lang.T("creatures.close", "Close"), Close);
            Refresh();
        }

        private static void Refresh()
        {
            foreach (KeyValuePair<Setting<bool>, KitToggle> pair in Toggles)
            {
                // Skips toggles whose Unity objects have already been destroyed.
                if (pair.Value == null)
                    continue;
                // Setting without notify keeps the toggle callback from writing the setting again.
                pair.Value.SetValueWithoutNotify(pair.Key.Value);
                pair.Value.Locked = !pair.Key.Editable;
            }
        }

        internal static void Close()
        {
            foreach (Setting<bool> setting in Toggles.Keys)
                setting.Changed -= Refresh;
            Toggles.Clear();
            if (window != null)
            {
                // Hides the window at once, since Destroy takes effect only later in the frame.
                window.gameObject.SetActive(false);
                Object.Destroy(window.gameObject);
            }
            window = null;
        }

        private sealed class Watcher : MonoBehaviour
        {
            private void OnDestroy()
            {
                // A Watcher from a replaced window must not clear the state of the newer window
                // that Open created.
                if (window != null && window.gameObject != gameObject)
                    return;
                foreach (Setting<bool> setting in Toggles.Keys)
                    setting.Changed -= Refresh;
                Toggles.Clear();
                window = null;
            }
        }
    }
}
