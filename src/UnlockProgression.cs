/*
 * Tracks whether a player has earned the wolf-taming unlock and keeps the shrine unbuildable until
 * then. The local player's flag lives in its custom data, and Synchronize copies it to the
 * player's ZDO, which is how Has answers for remote players. Credit is reached two ways: Update's
 * throttled scan sees a nearby wolf change from untamed to tamed, or the Tameable.Interact postfix
 * sees an interaction with an ordinary tamed wolf. After crediting, the recipe and piece lists are
 * rebuilt so the shrine stops being hidden by the HaveRequirements postfix.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WolfShrine
{
    // "wolfshrine.wolf_tamed" value '1' is stored as player state and mirrored to the player's network object.
    internal static class WolfUnlock
    {
        internal const string Key = "wolfshrine.wolf_tamed";
        /// <summary>
        /// Last tamed state seen for each wolf. A credit needs a recorded false followed by a true,
        /// so a wolf first seen already tamed is only recorded.
        /// </summary>
        private static readonly Dictionary<ZDOID, bool> observed = new Dictionary<ZDOID, bool>();
        /// <summary>
        /// Player that the observed map belongs to. A change of local player clears the map and the
        /// scan timer.
        /// </summary>
        private static Player current;
        private static float nextScan;
        /// <summary>
        /// Delegates to private Player methods, called after Credit so that lists built before the
        /// unlock are refreshed.
        /// </summary>
        private static readonly Action<Player> KnownRecipes =
            AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "UpdateKnownRecipesList"));
        private static readonly Action<Player> AvailablePieces =
            AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList"));

        internal static bool Has(Player player)
        {
            if (!player) return false;
            // The local player answers from its own custom data. Other players are read from the
            // mirrored ZDO bool.
            if (player == Player.m_localPlayer) return player.m_customData.TryGetValue(Key, out string value) && value == "1";
            var view = player.GetComponent<ZNetView>();
            return view && view.IsValid() && view.GetZDO().GetBool(Key, false);
        }
        internal static bool OrdinaryTame(Character wolf) { return BlessedWolves.IsWolf(wolf) && wolf.IsTamed() && !BlessedWolves.FromShrine(wolf); }
        internal static void Credit(Player player)
        {
            // Only the local player is credited, and only once, because a second call finds Has
            // already true.
            if (!player || player != Player.m_localPlayer || Has(player)) return;
            player.m_customData[Key] = "1"; Synchronize(player);
            KnownRecipes(player); AvailablePieces(player);
            player.Message(MessageHud.MessageType.Center, "Altar of the Pack unlocked — your bond with wolves is remembered.");
            Plugin.Log.LogInfo("Wolf-taming progression unlocked for the local character.");
        }
        private static void Synchronize(Player player)
        {
            var view = player.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            // Only the owner writes, and only when the values differ.
            if (view.GetZDO().GetBool(Key, false) != Has(player)) view.GetZDO().Set(Key, Has(player));
        }
        internal static void Update()
        {
            Player local = Player.m_localPlayer;
            if (current != local) { current = local; observed.Clear(); nextScan = 0; }
            if (!local || !ZNet.instance) return;
            Synchronize(local);
            // Once unlocked the scan stops. Otherwise it runs at most every half second of
            // unscaled time.
            if (Has(local) || local.IsDead() || Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.5f;
            var seen = new HashSet<ZDOID>();
            // This periodic local scan observes nearby wolves changing from untamed to tamed. Shrine wolves are
            // excluded, and only the player closest to the wolf receives the local credit.
            foreach (Character wolf in Character.GetAllCharacters())
            {
                // 900 is 30 squared, so only wolves within 30 m of the local player are watched.
                if (!BlessedWolves.IsWolf(wolf) || BlessedWolves.FromShrine(wolf) || (wolf.transform.position - local.transform.position).sqrMagnitude > 900) continue;
                var view = wolf.GetComponent<ZNetView>(); if (!view || !view.IsValid()) continue;
                ZDOID id = view.GetZDO().m_uid; seen.Add(id); bool tamed = wolf.IsTamed();
                // Example: a wolf recorded as untamed in one scan and tamed in the next credits
                // the player, unless another player is closer to it within 30 m.
                if (observed.TryGetValue(id, out bool old) && !old && tamed && Player.GetClosestPlayer(wolf.transform.position, 30f) == local) Credit(local);
                observed[id] = tamed;
            }
            // Wolves not seen in this pass are dropped. A wolf that leaves range and comes back
            // tamed is therefore only recorded, not credited.
            foreach (ZDOID stale in new List<ZDOID>(observed.Keys)) if (!seen.Contains(stale)) observed.Remove(stale);
        }
        internal static bool IsShrine(Piece piece) { return piece && Utils.GetPrefabName(piece.gameObject) == ShrinePrefab.Name; }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    internal static class RecognizeExistingWolf
    {
        private static void Postfix(Tameable __instance, Humanoid user, bool hold, bool __result)
        {
            // Credit is given only for a completed, non-hold interaction by the local player with
            // a tamed wolf that was not born at the shrine.
            if (!hold && __result && user == Player.m_localPlayer && WolfUnlock.OrdinaryTame(__instance.GetComponent<Character>())) WolfUnlock.Credit(Player.m_localPlayer);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class WolfShrineBuildKnowledge
    {
        private static void Postfix(Player __instance, Piece piece, ref bool __result)
        {
            // The postfix can only turn true into false, so the shrine's normal requirements still
            // apply after unlocking.
            if (WolfUnlock.IsShrine(piece) && !WolfUnlock.Has(__instance)) __result = false;
        }
    }
}
