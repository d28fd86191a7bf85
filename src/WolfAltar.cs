/*
 * Runs a shrine where a player pays an inventory offering to have a tamed wolf cub born after a
 * delay. A client first asks the ZDO owner for a short lease through WS_Reserve. The owner checks
 * the conditions, writes the lease, hands ownership to the requester and answers through
 * WS_Granted. The requester, now the owner, checks everything again, removes the items and records
 * the paid ritual in the ZDO. Whichever peer owns the ZDO spawns the cub in Update once the ritual
 * is due. If the shrine is destroyed while a ritual is pending and no cub exists yet, the recorded
 * offering is dropped as items.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WolfShrine
{
    public sealed class WolfAltar : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// ZDO keys. Lease holds the reserving token, Holder its peer, Expiry its end time and
        /// LeaseTier its tier. Pending holds a paid ritual's token, with Due, Star, Bonus and Paid
        /// recording when it is due and what was paid. Next marks the end of the cooldown.
        /// </summary>
        private const string Lease = "ws_lease", Holder = "ws_holder", Expiry = "ws_expiry",
                             LeaseTier = "ws_lease_tier", Pending = "ws_pending",
                             Due = "ws_due", Star = "ws_star", Bonus = "ws_bonus",
                             Paid = "ws_paid", Next = "ws_next";
        /// <summary>
        /// selectedTier belongs to this client only and cycles through 0, 1 and 2.
        /// </summary>
        private ZNetView view; private int selectedTier;
        /// <summary>
        /// State of this client's one outstanding reservation. answered and granted are set only by
        /// a Response that carries the current request token and comes from expectedOwner, the
        /// owner at the time of the request.
        /// </summary>
        private bool answered, granted, requesting; private long expectedOwner;
        private float nextBirthCheck;
        /// <summary>
        /// This flag is static, so only one confirmation popup can be open across all shrines, and
        /// Interact refuses while it is open.
        /// </summary>
        internal static bool PopupOpen;
        /// <summary>
        /// Private PrivateArea methods, bound once through reflection, used by the ward check in
        /// Access.
        /// </summary>
        private static readonly Func<PrivateArea, bool> WardEnabled =
            AccessTools.MethodDelegate<Func<PrivateArea, bool>>(
                AccessTools.Method(typeof(PrivateArea), "IsEnabled"));
        private static readonly Func<PrivateArea, Vector3, float, bool> WardInside =
            AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(
                AccessTools.Method(typeof(PrivateArea), "IsInside"));
        private static readonly Func<PrivateArea, long, bool> WardPermitted =
            AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(
                AccessTools.Method(typeof(PrivateArea), "IsPermitted"));
        /// <summary>
        /// Resolves the private Inventory.Changed on each call and invokes it with both flags
        /// false. It is used only when restoring an inventory after a failed debit.
        /// </summary>
        private static readonly Action<Inventory> InventoryChanged =
            inventory => AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
                AccessTools.Method(typeof(Inventory), "Changed"))(inventory, false, false);

        /// <summary>
        /// Network time in seconds. TimeSpan ticks are 100 ns, so 1e7 ticks make one second. TimeAt
        /// and SetTime store seconds in tick form, so 12.5 s is stored as 125,000,000.
        /// </summary>
        private static double Now { get { return ZNet.instance.GetTime().Ticks / 1e7; } }
        private static double TimeAt(ZDO data, string key) { return data.GetLong(key, 0L) / 1e7; }
        private static void SetTime(ZDO data, string key, double time) { data.Set(key, (long)(time * 1e7)); }
        /// <summary>
        /// The shrine is busy while a paid ritual is pending or while a lease has not yet expired.
        /// </summary>
        internal bool Busy { get { return view && view.IsValid() && (view.GetZDO().GetString(Pending, "").Length > 0 || TimeAt(view.GetZDO(), Expiry) > Now); } }

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            // The RPCs and the refund hook are registered only for a valid network view.
            if (!view || !view.IsValid()) return;
            view.Register<string,int>("WS_Reserve", Reserve);
            view.Register<string,bool>("WS_Granted", Response);
            WearNTear durability = GetComponent<WearNTear>();
            // When the shrine is destroyed, a pending offering that has no cub yet is refunded.
            if (durability) durability.m_onDestroyed += RefundDestroyed;
        }
        public string GetHoverName() { return "Altar of the Pack"; }
        public float GetHoverOffset() { return 1.0f; }
        public string GetHoverText()
        {
            if (!view || !view.IsValid()) return GetHoverName();
            if (Player.m_localPlayer && !WolfUnlock.Has(Player.m_localPlayer)) return "Altar of the Pack\nTame a wolf, or pet an existing ordinary tame wolf, to unlock this shrine.";
            ZDO data = view.GetZDO(); var pending = data.GetString(Pending, "");
            if (pending.Length > 0) return GetHoverName() + "\nRitual in progress — keep the space beside the shrine clear.";
            double remaining = TimeAt(data, Next) - Now;
            // Ceiling rounds partial seconds up, so 3.2 s left is shown as 4 seconds.
            string resting = remaining > 0 ? "\nResting: " + Math.Ceiling(remaining) + " seconds" : "";
            return Localization.instance.Localize(GetHoverName() + " — " + selectedTier + "-star cub\nBorn tamed; " + Plugin.HealthBonus.Value.ToString("0.#") + "× health through adulthood.\n" + CostText(selectedTier) + resting + "\n[<color=yellow>$KEY_Use</color>] Review offering\n[<color=yellow>$KEY_AltPlace + $KEY_Use</color>] Next star tier");
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user != Player.m_localPlayer || !view || !view.IsValid() || PopupOpen || requesting) return false;
            // Alt-use only cycles the tier, with 2 wrapping back to 0.
            if (alt) { selectedTier = (selectedTier + 1) % 3; return true; }
            Player player = Player.m_localPlayer;
            if (!WolfUnlock.Has(player)) { Tell("Tame a wolf, or pet an existing ordinary tame wolf, before using the shrine."); return true; }
            // The shrine is also refused during the cooldown stored in Next.
            if (!Access(player) || Busy || TimeAt(view.GetZDO(), Next) > Now) { Tell("The shrine is busy, resting or ward-protected."); return true; }
            // The recipe text is captured here so Offer can abort if the configuration changes
            // while the popup is open.
            int tier = selectedTier; var recipe = Plugin.Recipes[tier].Value;
            if (!ValidRecipe(recipe)) { Tell("This offering configuration is invalid; nothing consumed."); return true; }
            PopupOpen = true;
            // Both buttons clear PopupOpen. The confirm button also checks that the altar still
            // exists before starting the coroutine.
            UnifiedPopup.Push(new YesNoPopup("Altar of the Pack", "Summon one born-tamed " + tier + "-star wolf cub?\n\nOffering from your inventory:\n" + CostText(tier) + "\n\nShrine-born wolves have " + Plugin.HealthBonus.Value.ToString("0.#") + "× normal health for their star tier, including adulthood. Damage is unchanged.\n\nThe ritual takes " + Plugin.RitualSeconds.Value.ToString("0") + " seconds.", () => { UnifiedPopup.Pop(); PopupOpen = false; if (this) StartCoroutine(Offer(player, tier, recipe)); }, () => { UnifiedPopup.Pop(); PopupOpen = false; }, false, true));
            return true;
        }

        private static string ItemId(ItemDrop.ItemData item) { return item.m_dropPrefab ? Utils.GetPrefabName(item.m_dropPrefab) : ""; }
        /// <summary>
        /// A recipe is valid only if it parses and every item id names a prefab in ObjectDB.
        /// </summary>
        private static bool ValidRecipe(string text) { var costs = RitualPolicy.Recipe(text); return costs != null && costs.Keys.All(id => ObjectDB.instance && ObjectDB.instance.GetItemPrefab(id)); }
        private static string CostText(int tier)
        {
            var costs = RitualPolicy.Recipe(Plugin.Recipes[tier].Value);
            if (costs == null) return "Invalid offering configuration";
            return string.Join(", ", costs.Select(pair => {
                var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(pair.Key) : null;
                var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                // Items without a prefab are shown by their raw id.
                return pair.Value + " " + (item ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : pair.Key);
            }));
        }
        private bool Access(Player player)
        {
            // 16 is 4 squared, so the player must be within 4 m of the shrine.
            if (!player || !WolfUnlock.Has(player) || player.IsDead() || (player.transform.position - transform.position).sqrMagnitude > 16f) return false;
            bool permitted = false, denied = false;
            foreach (PrivateArea area in UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))
                if (WardEnabled(area) && WardInside(area, transform.position, 0f))
                {
                    // Every enabled ward covering the shrine votes. One ward that permits the
                    // player grants access even if another denies, and with no covering ward
                    // access is allowed.
                    if (area.GetComponent<Piece>().GetCreator() == player.GetPlayerID() || WardPermitted(area, player.GetPlayerID())) permitted = true; else denied = true;
                }
            return permitted || !denied;
        }
        private string request = "";
        /// <summary>
        /// Tokens this owner has already handled. history limits the set to the 256 most recent, so
        /// repeated tokens are refused without unbounded growth.
        /// </summary>
        private readonly HashSet<string> seen = new HashSet<string>();
        private readonly Queue<string> history = new Queue<string>();
        private IEnumerator Offer(Player player, int tier, string reviewedRecipe)
        {
            // The checks are repeated here because time passes between opening the popup and
            // confirming it.
            if (requesting || !player || !Access(player) || !ValidRecipe(reviewedRecipe)) yield break;
            if (Plugin.Recipes[tier].Value != reviewedRecipe) yield break;
            var costs = RitualPolicy.Recipe(reviewedRecipe); var inventory = player.GetInventory(); var items = inventory.GetAllItems().ToArray();
            // A dry run of the debit, so an incomplete inventory fails before any lease is
            // requested.
            if (RitualPolicy.Debit(items.Select(ItemId).ToArray(), items.Select(i => i.m_stack).ToArray(), costs) == null) { Tell("You do not have the complete offering in your inventory."); yield break; }
            if (!SpawnPoint(out Vector3 _)) { Tell("Clear dry ground beside the shrine before offering."); yield break; }
            // Each attempt gets a fresh token, and expectedOwner fixes which peer's answer will be
            // accepted.
            requesting = true; answered = granted = false; request = Guid.NewGuid().ToString("N"); expectedOwner = view.GetZDO().GetOwner();
            double started = Time.realtimeSinceStartupAsDouble;
            try
            {
                // The owner reserves directly, while other peers ask it through an RPC.
                if (view.IsOwner()) Reserve(ZNet.GetUID(), request, tier); else view.InvokeRPC("WS_Reserve", request, tier);
                while (view && view.IsValid() && !answered && Time.realtimeSinceStartupAsDouble - started < 5) yield return null;
                // Both waits share one 5 s budget, measured from started.
                if (!view || !view.IsValid() || !answered || !granted) { Tell("The shrine is busy or did not answer. Nothing consumed."); yield break; }
                // The ownership transfer is asynchronous; proceed once the response is observed.
                while (view && view.IsValid() && !(view.IsOwner() && view.GetZDO().GetString(Lease,"") == request) && Time.realtimeSinceStartupAsDouble - started < 5) yield return null;
                // Once ownership arrives with the lease, access, the lease and the recipe are
                // checked again before anything is taken.
                if (!view || !view.IsValid() || !view.IsOwner() || !Access(player) || !OwnLease() || Plugin.Recipes[tier].Value != reviewedRecipe) { Tell("The offering changed or the reservation expired. Nothing consumed."); yield break; }
                // Commit runs inside the try, so the finally releases the lease whether Commit
                // succeeds, refuses or throws, and it always clears requesting. After a successful
                // Commit, the pending ritual keeps the shrine busy once the lease is gone.
                Commit(player, tier, reviewedRecipe, costs);
            }
            finally { if (view && view.IsValid() && view.IsOwner() && view.GetZDO().GetString(Lease,"") == request) { view.GetZDO().Set(Lease, ""); view.GetZDO().Set(Expiry, 0L); } requesting = false; }
        }
        /// <summary>
        /// The lease must carry this client's token and peer, and have more than 1 s of its 12 s
        /// left, which leaves time for Commit.
        /// </summary>
        private bool OwnLease() { return view.IsOwner() && view.GetZDO().GetString(Lease,"") == request && view.GetZDO().GetLong(Holder,0L) == ZNet.GetUID() && TimeAt(view.GetZDO(), Expiry) - Now > 1; }
        private void Commit(Player player, int tier, string recipe, Dictionary<string,int> costs)
        {
            var data = view.GetZDO(); Inventory inventory; ItemDrop.ItemData[] items; int[] before, debit;
            // Verify the complete spatial, state and cost preconditions before any irreversible state change/debit.
            if (!OwnLease() || data.GetInt(LeaseTier,0) != tier || data.GetString(Pending,"").Length > 0 || TimeAt(data,Next) > Now || !SpawnPoint(out Vector3 _))
            { Tell("Shrine conditions changed. Nothing consumed."); return; }
            inventory = player.GetInventory(); items = inventory.GetAllItems().ToArray();
            // The debit is worked out again on the live inventory. A non-null result is indexed
            // like items and gives the count to remove from each one.
            debit = RitualPolicy.Debit(items.Select(ItemId).ToArray(), items.Select(i => i.m_stack).ToArray(), costs);
            if (debit == null) { Tell("Your offering is incomplete. Nothing consumed."); return; }
            // Stack sizes are saved so a failure partway through can be rolled back.
            before = items.Select(i => i.m_stack).ToArray();
            try
            {
                for (int i = 0; i < items.Length; i++) if (debit[i] > 0 && !inventory.RemoveItem(items[i], debit[i])) throw new InvalidOperationException("Offering debit failed.");
                // Record the exact paid contents before the ritual is marked pending.
                data.Set(Star, tier); data.Set(Bonus, Plugin.HealthBonus.Value); data.Set(Paid, recipe); SetTime(data, Due, Now + Plugin.RitualSeconds.Value);
                // Pending is written last, so any peer that sees it also sees the recorded tier,
                // bonus, paid recipe and due time.
                data.Set(Pending, request);
                Tell("The pack answers: a tamed " + tier + "-star cub is coming.");
            }
            catch (Exception error)
            {
                // Rollback clears the ritual and rebuilds the inventory from the snapshot, putting
                // the same item objects back with their earlier stack sizes.
                data.Set(Pending, "");
                var all = inventory.GetAllItems(); all.Clear();
                for (int i = 0; i < items.Length; i++) { items[i].m_stack = before[i]; all.Add(items[i]); }
                try { InventoryChanged(inventory); } catch (Exception inventoryError) { Plugin.Log.LogError("Restored offering inventory callback failed: " + inventoryError); }
                Plugin.Log.LogError("Offering failed; inventory restored before birth. " + error);
                Tell("Offering failed; check inventory and logs.");
            }
        }
        private void Reserve(long sender, string token, int tier)
        {
            // Only the owner grants leases, and only for a token in Guid's 32-digit N format.
            if (!view.IsOwner() || token == null || !Guid.TryParseExact(token, "N", out Guid _)) return;
            // A token seen before is refused, so a repeated RPC cannot be granted twice.
            if (!seen.Add(token)) { Reply(sender, token, false); return; }
            history.Enqueue(token); while (history.Count > 256) seen.Remove(history.Dequeue());
            // The requester is the player whose ZDO is owned by the sending peer. If no such
            // player is loaded, the reply is a refusal.
            Player player = Player.GetAllPlayers().FirstOrDefault(p => p && p.GetComponent<ZNetView>() && p.GetComponent<ZNetView>().IsValid() && p.GetComponent<ZNetView>().GetZDO().GetOwner() == sender);
            var data = view.GetZDO();
            bool ok = player && RitualPolicy.CanReserve(true, Access(player), !player.IsDead(), (player.transform.position - transform.position).sqrMagnitude, tier, data.GetString(Pending,"").Length > 0, TimeAt(data,Next), TimeAt(data,Expiry), Now) && ValidRecipe(Plugin.Recipes[tier].Value) && SpawnPoint(out Vector3 _);
            // On success the lease lasts 12 s and ownership passes to the requester. The ZDO is
            // pushed to the requester at once so its wait for ownership can finish.
            if (ok) { data.Set(Lease, token); data.Set(Holder, sender); data.Set(LeaseTier, tier); SetTime(data, Expiry, Now + 12); if (sender != ZNet.GetUID()) { data.SetOwner(sender); ZDOMan.instance.ForceSendZDO(sender, data.m_uid); } }
            Reply(sender, token, ok);
        }
        /// <summary>
        /// When the owner answers itself, Response is called directly instead of through an RPC.
        /// </summary>
        private void Reply(long sender, string token, bool success) { if (sender == ZNet.GetUID()) Response(sender, token, success); else view.InvokeRPC(sender, "WS_Granted", token, success); }
        /// <summary>
        /// Only the first answer carrying the current token from expectedOwner counts. Stale,
        /// foreign or repeated answers are ignored.
        /// </summary>
        private void Response(long sender, string token, bool success) { if (token == request && sender == expectedOwner && !answered) { answered = true; granted = success; } }

        private void Update()
        {
            if (!view || !view.IsValid() || !ZNet.instance) return;
            var data = view.GetZDO(); bool ritual = data.GetString(Pending, "").Length > 0;
            // During a ritual the light pulses between 0.22 and 0.30. Otherwise it rests at 0.12.
            var light = GetComponentInChildren<Light>(); if (light) light.intensity = ritual ? 0.26f + Mathf.Sin(Time.time * 4f) * 0.04f : 0.12f;
            // Only the owner finishes a due ritual, and it checks at most every 2 s.
            if (!view.IsOwner() || !ritual || Now < TimeAt(data, Due) || Time.unscaledTime < nextBirthCheck) return;
            nextBirthCheck = Time.unscaledTime + 2; var token = data.GetString(Pending, ""); int tier = data.GetInt(Star, 0);
            // An invalid tier keeps the ritual pending rather than spawning a cub or refunding.
            if (!RitualPolicy.Tier(tier)) { Plugin.Log.LogError("Invalid pending wolf tier; ritual held for inspection."); return; }
            try
            {
                // A cub already tagged with this ritual's token is reused, so a retry after a
                // partial failure does not spawn a second cub.
                Character cub = Character.GetAllCharacters().FirstOrDefault(c => c && c.GetComponent<ZNetView>() && c.GetComponent<ZNetView>().IsValid() && c.GetComponent<ZNetView>().GetZDO().GetString(BlessedWolves.BirthKey,"") == token);
                if (!cub)
                {
                    // If there is no clear ground, the birth waits for a later check.
                    Vector3 point; if (!SpawnPoint(out point)) return;
                    GameObject prefab = ZNetScene.instance.GetPrefab("Wolf_cub"); if (!prefab) throw new InvalidOperationException("Wolf_cub is unavailable.");
                    GameObject created = Instantiate(prefab, point, transform.rotation);
                    // The token is written on the cub right after it spawns. If the cub is
                    // unusable, it is destroyed and the error passes to the outer catch.
                    try { cub = created.GetComponent<Character>(); ZNetView cubView = created.GetComponent<ZNetView>(); if (!cub || !cubView || !cubView.IsValid() || !cubView.IsOwner()) throw new InvalidOperationException("Spawned cub is not a valid owned Character."); cubView.GetZDO().Set(BlessedWolves.BirthKey, token); }
                    catch { ZNetScene.instance.Destroy(created); throw; }
                }
                // Bonus falls back to 3 when it is unset.
                BlessedWolves.Mark(cub, data.GetFloat(Bonus, 3)); cub.SetTamed(true); cub.SetLevel(RitualPolicy.Level(tier)); cub.SetHealth(cub.GetMaxHealth());
                if (!cub.IsTamed()) throw new InvalidOperationException("Cub taming has not been acknowledged; ritual remains pending.");
                // This lets the grown wolf keep its tamed state.
                Growup growth = cub.GetComponent<Growup>(); if (growth) growth.m_inheritTame = true;
                // The cooldown starts and Pending clears only after the cub is confirmed tamed.
                SetTime(data, Next, Now + Plugin.Cooldown.Value); data.Set(Pending, "");
                Plugin.Log.LogInfo("Shrine cub born: " + tier + " stars, tamed=" + cub.IsTamed() + ", maxHealth=" + cub.GetMaxHealth() + ", multiplier=" + BlessedWolves.Bonus(cub) + ".");
            }
            catch (Exception error) { Plugin.Log.LogError("Wolf ritual is pending and will retry without charging again: " + error); }
        }
        private bool SpawnPoint(out Vector3 point)
        {
            // Ground layers are the surfaces a cub can stand on. The blocked layers also include
            // characters, so a cub is never placed inside another creature.
            int ground = LayerMask.GetMask("terrain", "piece", "Default", "static_solid"), blocked = LayerMask.GetMask("piece", "Default", "static_solid", "character", "character_net", "character_ghost");
            // Tries 12 points, 30 degrees apart on a 2.5 m ring, starting on the shrine's world +z
            // side, and takes the first one that passes.
            for (int i = 0; i < 12; i++)
            {
                float angle = i * Mathf.PI * 2f / 12f;
                // The ray starts 2 m up and runs 4 m down, so it finds ground within 2 m of the
                // ring's base height. The hit must also be within 1.5 m of the shrine's height and
                // at least 0.1 m above water.
                if (Physics.Raycast(transform.position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 2.5f + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 4f, ground, QueryTriggerInteraction.Ignore) && Mathf.Abs(hit.point.y - transform.position.y) <= 1.5f && (!ZoneSystem.instance || hit.point.y >= ZoneSystem.instance.m_waterLevel + .1f))
                {
                    point = hit.point + Vector3.up * .1f;
                    // A capsule of radius 0.35, from 0.5 to 0.9 m above the point, must be free of
                    // blockers.
                    if (!Physics.CheckCapsule(point + Vector3.up * .5f, point + Vector3.up * .9f, .35f, blocked, QueryTriggerInteraction.Ignore)) return true;
                }
            }
            point = Vector3.zero; return false;
        }
        private void RefundDestroyed()
        {
            // Errors are logged here instead of escaping into the destruction callback.
            try { RefundOffering(); }
            catch (Exception error) { Plugin.Log.LogError("Destroyed shrine refund was incomplete; preserve the world/player backup and logs. " + error); }
        }
        private void RefundOffering()
        {
            // Only the owner refunds, and only when a ritual is pending.
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            var data = view.GetZDO(); var token = data.GetString(Pending, ""); if (token.Length == 0) return;
            // Preserve a live cub birth record; never duplicate or erase it if the shrine disappears mid-finalization.
            if (Character.GetAllCharacters().Any(c => c && c.GetComponent<ZNetView>() && c.GetComponent<ZNetView>().IsValid() && c.GetComponent<ZNetView>().GetZDO().GetString(BlessedWolves.BirthKey,"") == token)) return;
            // Pending is cleared before anything is dropped, so a second call finds nothing to
            // refund.
            var costs = RitualPolicy.Recipe(data.GetString(Paid, "")); data.Set(Pending, "");
            if (costs == null) { Plugin.Log.LogError("Destroyed shrine has an invalid paid offering record; preserve the backup."); return; }
            foreach (var cost in costs)
            {
                var item = ObjectDB.instance.GetItemPrefab(cost.Key).GetComponent<ItemDrop>().m_itemData; int stack = cost.Value;
                // Items drop in stacks no larger than the item's maximum, so 25 with a maximum of
                // 10 drops as 10, 10 and 5.
                for (; stack > 0; stack -= Math.Min(stack, item.m_shared.m_maxStackSize)) ItemDrop.DropItem(item.Clone(), Math.Min(stack, item.m_shared.m_maxStackSize), transform.position + Vector3.up, Quaternion.identity);
            }
            Plugin.Log.LogInfo("Destroyed active shrine dropped its pending offering as ordinary items.");
        }
        /// <summary>
        /// Messages go only to the local player, whichever peer runs this code.
        /// </summary>
        private static void Tell(string message) { if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, message); }
    }
}
