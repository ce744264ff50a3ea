/*
 * Scales creature health by a percentage bonus that grows with in-game days, controlled by three
 * server-locked settings. TryBonus and HealthFactor combine the settings, the network clock and
 * the day length through one shared BonusCache, and they report no bonus until the game instances
 * exist, the creature session is allowed and, on clients, all three server values have arrived.
 * Stored health is displayed health divided by the factor, and WriteHealth and the two transpilers
 * send health writes and reads through that conversion.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures {
    internal static class DayScale {
        private const BindingFlags StaticHooks = BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// Null before Init and after the ledger entry runs; TryBonus treats null as off.
        /// </summary>
        private static Setting<bool> _on;
        private static Setting<float> _growth;
        private static Setting<float> _cap;

        /// <summary>
        /// Growth and cap are marked as depending on the toggle, and the ledger entry clears all
        /// three settings.
        /// </summary>
        internal static void Init(SettingsPage page) {
            _on = page.Toggle("day_difficulty", "Difficulty grows with days", false, SettingPolicy.ServerLocked);
            _growth = page.Slider("day_difficulty_growth", "Growth per 10 days %", DayScaleRules.DefaultGrowth, 0, 100,
                1, SettingPolicy.ServerLocked);
            _cap = page.Slider("day_difficulty_cap", "Maximum day bonus %", DayScaleRules.DefaultCap, 0, 1000,
                1, SettingPolicy.ServerLocked);
            page.Depends(_growth, _on);
            page.Depends(_cap, _on);
            Ledger.Add("creatures day difficulty settings", () => {
                _on = null;
                _growth = null;
                _cap = null;
            });
        }

        /// <summary>
        /// Returns false with a bonus of 0 when the toggle is off or not yet created; otherwise it
        /// defers to TryEnabledBonus.
        /// </summary>
        internal static bool TryBonus(out int bonus) {
            bonus = 0;
            return _on?.Value == true && TryEnabledBonus(out bonus);
        }

        /// <summary>
        /// Expects _on to be set, since its callers check it first. Clients wait for all three
        /// server values so they never compute from local defaults. Slider values are truncated by
        /// the int casts, so 7.9 becomes 7.
        /// </summary>
        private static bool TryEnabledBonus(out int bonus) {
            bonus = 0;
            var net = ZNet.instance;
            var env = EnvMan.instance;
            if (net == null || env == null || !CreatureSession.Allowed) return false;
            if (!net.IsServer() && (!_on.ServerHasValue || !_growth.ServerHasValue || !_cap.ServerHasValue)) return false;
            bonus = BonusByDay.Get(net.GetTimeSeconds(), env.m_dayLengthSec, (int)_growth.Value, (int)_cap.Value);
            return true;
        }

        internal static int Bonus => TryBonus(out int bonus) ? bonus : 0;

        /// <summary>
        /// Players, characters without a network view, and those whose view is not valid keep a
        /// factor of 1. Example: a bonus of 30 gives 1.3.
        /// </summary>
        internal static float HealthFactor(Character character) {
            if (_on?.Value != true || character == null || character.IsPlayer() || character.m_nview == null) return 1f;
            return TryEnabledBonus(out int bonus) && bonus > 0 && character.m_nview.IsValid()
                ? DayScaleRules.Factor(bonus) : 1f;
        }

        /// <summary>
        /// Example: displayed 130 at factor 1.3 is stored as 100.
        /// </summary>
        internal static float StoredHealth(Character character, float health)
            => DayScaleRules.StoredHealth(health, HealthFactor(character));

        /// <summary>
        /// Writes the same stored value to the ZDO and to m_lastHealth, so the cached copy matches
        /// what was written.
        /// </summary>
        internal static void WriteHealth(Character character, ZDO zdo, float health) {
            float stored = StoredHealth(character, health);
            zdo.Set(ZDOVars.s_health, stored);
            character.m_lastHealth = stored;
        }

        /// <summary>
        /// Transpiler for Character.SetHealth: it finds the first load of m_lastHealth, which must
        /// be preceded by ldarga of argument 1 and then ldarg.0, and inserts code before them that
        /// replaces argument 1 with StoredHealth(this, health). The cached-health comparison and
        /// every later use of the argument then see the stored value. If that shape is not found it
        /// throws, and patching stops with an error.
        /// </summary>
        internal static IEnumerable<CodeInstruction> StoreBaselineHealth(
                IEnumerable<CodeInstruction> instructions) {
            var code = new List<CodeInstruction>(instructions);
            FieldInfo cache = typeof(Character).GetField("m_lastHealth", BindingFlags.Instance | BindingFlags.Public
                | BindingFlags.NonPublic);
            MethodInfo storedHealth = typeof(DayScale).GetMethod(nameof(StoredHealth), StaticHooks);
            int loadHealth = code.FindIndex(instruction => instruction.LoadsField(cache));
            if (loadHealth < 2 || !code[loadHealth - 1].IsLdarg(0) || !code[loadHealth - 2].IsLdarga(1))
                throw new InvalidOperationException("Could not locate Character.SetHealth's cached health comparison.");
            CodeInstruction address = code[loadHealth - 2];
            // The labels move to the new first instruction so that branches into this spot also
            // run the conversion, and the store uses the short or long form that matches the
            // original address load.
            code.InsertRange(loadHealth - 2, new[] {
                new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(address),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, storedHealth),
                new CodeInstruction(address.opcode == OpCodes.Ldarga_S ? OpCodes.Starg_S : OpCodes.Starg,
                    address.operand)
            });
            return code;
        }

        /// <summary>
        /// Replaces every call to GetHealth and SetHealth in the patched method with
        /// GetBaselineHealth and SetBaselineHealth.
        /// </summary>
        internal static IEnumerable<CodeInstruction> ClampBaselineHealth(
                IEnumerable<CodeInstruction> instructions) {
            MethodInfo getter = typeof(Character).GetMethod("GetHealth");
            MethodInfo setter = typeof(Character).GetMethod("SetHealth");
            return Transpilers.MethodReplacer(
                Transpilers.MethodReplacer(instructions, getter,
                    typeof(DayScale).GetMethod(nameof(GetBaselineHealth), StaticHooks)),
                setter,
                typeof(DayScale).GetMethod(nameof(SetBaselineHealth), StaticHooks));
        }

        /// <summary>
        /// Converts current health to stored units, divides out the tame factor, and clamps the
        /// result against the meal health.
        /// </summary>
        private static float GetBaselineHealth(Character character)
            => EliteMutationRules.ClampBaseline(
                StoredHealth(character, character.GetHealth()) / Elites.TameHealthFactor(character), Elites.MealHealth(character));

        /// <summary>
        /// Runs the opposite direction: DisplayedMaximum with the meal health, then the tame
        /// factor, then the day factor, before calling SetHealth.
        /// </summary>
        private static void SetBaselineHealth(Character character, float health)
            => character.SetHealth(DayScaleRules.DisplayHealth(
                EliteMutationRules.DisplayedMaximum(health, Elites.MealHealth(character)) * Elites.TameHealthFactor(character),
                HealthFactor(character)));

        /// <summary>
        /// One cache shared by every caller, so repeated calls at the same time reuse the last
        /// computed day and bonus.
        /// </summary>
        private static readonly DayScaleRules.BonusCache BonusByDay = new DayScaleRules.BonusCache();
    }
}
