/*
 * Tags shrine-born wolves with keys on their network object so their extra health lasts through
 * saving and through the change from cub to adult. The health postfix multiplies a wolf's base
 * maximum health by its stored factor through RitualPolicy.Health. When an owned shrine cub grows,
 * the GrowUpdate prefix puts its factor, health fraction and position in the thread-static Growing
 * slot. A SetLevel call on a nearby new wolf during that update marks that wolf and restores the
 * fraction, and the finalizer then puts back the previous slot. Other patches block the local
 * player's input while the shrine popup is open and keep a busy altar from being removed.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace WolfShrine
{
    /// <summary>Persistent provenance for ritual wolf cubs and their adult descendants.</summary>
    internal static class BlessedWolves
    {
        /// <summary>
        /// Keys written on the wolf's ZDO; BonusKey holds the health factor and OriginKey a flag,
        /// both set by Mark.
        /// </summary>
        internal const string BonusKey = "wolfshrine.health";
        internal const string BirthKey = "wolfshrine.birth";
        internal const string OriginKey = "wolfshrine.origin";
        /// <summary>
        /// Each thread has its own slot; it is non-null only while GrowUpdate runs for an owned
        /// shrine cub.
        /// </summary>
        [ThreadStatic] internal static Growth Growing;

        /// <summary>
        /// Any one marker is enough: the origin flag, a stored factor of at least 1, or a non-empty
        /// BirthKey string. The factor default is 0 here, so a wolf with no stored factor fails
        /// that test.
        /// </summary>
        internal static bool FromShrine(Character character)
        {
            if (character == null || !IsWolf(character)) return false;
            ZNetView view = character.GetComponent<ZNetView>();
            return view && view.IsValid() && (view.GetZDO().GetBool(OriginKey, false)
                || view.GetZDO().GetFloat(BonusKey, 0) >= 1
                || view.GetZDO().GetString(BirthKey, "").Length > 0);
        }

        /// <summary>
        /// Matches both prefab names and instance names ending in "(Clone)"; the leading test uses
        /// Unity's destroyed-object check.
        /// </summary>
        internal static bool IsWolf(Character character) => character && (
            character.name == "Wolf" || character.name == "Wolf(Clone)" ||
            character.name == "Wolf_cub" || character.name == "Wolf_cub(Clone)");

        /// <summary>
        /// Returns 1 for non-wolves, for invalid views, for unmarked wolves and for any stored
        /// value outside 1..10. For example, a stored 3 gives 3, while a stored 12 gives 1.
        /// </summary>
        internal static float Bonus(Character character)
        {
            if (!IsWolf(character)) return 1;
            ZNetView view = character.GetComponent<ZNetView>();
            float factor = view && view.IsValid() ? view.GetZDO().GetFloat(BonusKey, 1) : 1;
            return factor >= 1 && factor <= 10
                && !float.IsNaN(factor) ? factor : 1;
        }

        /// <summary>
        /// Only the owner may write the ZDO, so a wolf that is not owned throws instead of being
        /// silently skipped. BirthKey is not written here.
        /// </summary>
        internal static void Mark(Character character, float factor)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            if (!IsWolf(character) || !view || !view.IsValid() || !view.IsOwner())
                throw new InvalidOperationException("Shrine wolf is not a valid owned wolf.");
            view.GetZDO().Set(BonusKey, factor);
            view.GetZDO().Set(OriginKey, true);
        }

        /// <summary>
        /// Source is the cub and Adult is the replacement wolf, filled in by SetLevel. Fraction is
        /// the cub's health share, from 0 to 1, and Position is where the cub stood.
        /// </summary>
        internal sealed class Growth
        {
            internal Character Source;
            internal Character Adult;
            internal float Factor;
            internal float Fraction;
            internal Vector3 Position;
        }
    }

    [HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
    internal static class ShrineWolfHealth
    {
        /// <summary>
        /// Example: a base of 200 with a bonus of 3 becomes 600; ordinary wolves get a factor of 1
        /// and are left as they were.
        /// </summary>
        private static void Postfix(Character __instance, ref float __result)
            => __result = RitualPolicy.Health(__result, BlessedWolves.Bonus(__instance));
    }

    [HarmonyPatch(typeof(Growup), "GrowUpdate")]
    internal static class PreserveShrineGrowth
    {
        /// <summary>
        /// __state holds the outer Growing value so the finalizer can restore it, even across
        /// nested calls.
        /// </summary>
        private static void Prefix(Growup __instance, out BlessedWolves.Growth __state)
        {
            __state = BlessedWolves.Growing;
            Character child = __instance.GetComponent<Character>();
            ZNetView view = __instance.GetComponent<ZNetView>();
            float factor = child ? BlessedWolves.Bonus(child) : 1;
            if (BlessedWolves.FromShrine(child))
            {
                // Shrine cubs always pass their tameness on to the adult.
                __instance.m_inheritTame = true;
            }
            // For any growing object that is not an owned shrine cub, the slot is set to null for
            // the span of the update, so SetLevel calls inside it do nothing.
            BlessedWolves.Growing = child && view && view.IsValid() && view.IsOwner()
                && BlessedWolves.FromShrine(child) ? new BlessedWolves.Growth { Source = child,
                    Factor = factor, Fraction = Mathf.Clamp01(child.GetHealthPercentage()),
                    Position = child.transform.position } : null;
        }
        /// <summary>
        /// Finalizers run even when GrowUpdate throws, so the slot never leaks into later SetLevel
        /// calls.
        /// </summary>
        private static void Finalizer(BlessedWolves.Growth __state) => BlessedWolves.Growing = __state;
    }

    // The adult that replaces a growing shrine cub has its level set while growing is in
    // progress; mark that replacement and carry over the cub's health fraction.
    [HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
    internal static class InheritShrineHealth
    {
        /// <summary>
        /// Skips the cub itself, non-wolves, anything that still has Growup, and wolves more than 2
        /// m away (sqrMagnitude over 4). It also skips a second, different wolf once an adult has
        /// been picked. The mark is written before the original SetLevel runs.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            BlessedWolves.Growth growing = BlessedWolves.Growing;
            if (growing == null || __instance == growing.Source || !BlessedWolves.IsWolf(__instance)
                || __instance.GetComponent<Growup>()
                || (__instance.transform.position - growing.Position).sqrMagnitude > 4
                || (growing.Adult && growing.Adult != __instance)) return;
            BlessedWolves.Mark(__instance, growing.Factor);
            growing.Adult = __instance;
        }
        /// <summary>
        /// Runs after the level is set, so GetMaxHealth already includes both the level and the
        /// factor. Example: a cub at 50% with an adult maximum of 600 gets 300 health.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            BlessedWolves.Growth growing = BlessedWolves.Growing;
            if (growing != null && growing.Adult == __instance)
                __instance.SetHealth(__instance.GetMaxHealth() * growing.Fraction);
        }
    }

    /// <summary>Blocks the local player's controller input while the shrine popup is open.</summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class ShrinePopupController
    {
        /// <summary>
        /// Last priority makes this postfix run after the others, so their results cannot undo the
        /// false.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(PlayerController __instance, ref bool __result)
        {
            // Only the local player's controller is blocked; other players' controllers keep their
            // result.
            if (WolfAltar.PopupOpen && __instance.GetComponent<Player>() == Player.m_localPlayer)
                __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class ShrinePopupPlayer
    {
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance, ref bool __result)
        {
            // The same rule applied to Player.TakeInput, so input through either path is held.
            if (WolfAltar.PopupOpen && __instance == Player.m_localPlayer) __result = false;
        }
    }

    /// <summary>Denies removal of an altar while it is busy.</summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
    internal static class KeepActiveAltar
    {
        /// <summary>
        /// Returning false skips the original and reports that the piece cannot be removed. Other
        /// pieces and idle altars fall through to the game's own check.
        /// </summary>
        private static bool Prefix(Piece __instance, ref bool __result)
        {
            WolfAltar altar = __instance.GetComponent<WolfAltar>();
            if (!altar || !altar.Busy) return true;
            __result = false;
            return false;
        }
    }
}
