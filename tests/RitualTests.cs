/*
 * Drives the altar end to end in a simulated world. It covers hover text, tier cycling on
 * alternate use, the confirmation popup, refusals, the offering debit, a reservation by a second
 * peer, the timed birth and rest period, and ward checks. Each test starts a player, places an
 * altar beside them, gives items and advances time with Step. Confirm both uses the altar and
 * answers yes, so tests that expect no popup call Interact directly.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WolfShrine.Tests
{
    public class RitualTests : World
    {
        private const string ZeroStar = "WolfMeat:5,WolfPelt:2,BoneFragments:5";

        /// <summary>Uses the altar and answers yes.</summary>
        private static void Confirm(WolfAltar altar, Player player)
        {
            // A plain use, with alt false, only opens the review popup; the offering is committed
            // by the Yes answer.
            Assert.True(altar.Interact(player, false, false));
            UnifiedPopup.Current.Yes();
        }

        /// <summary>
        /// Adds up every stack whose drop prefab has the given name, so split stacks count
        /// together.
        /// </summary>
        private static int Count(Player player, string item) => player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == item).Sum(i => i.m_stack);

        /// <summary>
        /// Returns null before a birth and throws if more than one cub exists.
        /// </summary>
        private static Character Cub() => Character.GetAllCharacters().SingleOrDefault(c => c.name == "Wolf_cub(Clone)");

        [Fact]
        public void HoverShowsHintTierCostRitualAndRest()
        {
            Player player = Start();
            WolfAltar altar = PlaceAltar(player);
            string hover = altar.GetHoverText();
            Assert.Contains("0-star cub", hover);
            Assert.Contains("5 Wolf meat, 2 Wolf pelt, 5 Bone fragments", hover);
            // The default multiplier of 3 appears in the hover text.
            Assert.Contains("3× health", hover);
            Assert.Contains("[<color=yellow>E</color>] Review offering", hover);
            Give(player, ZeroStar);
            Confirm(altar, player);
            Assert.Contains("Ritual in progress", altar.GetHoverText());
            // Six seconds covers the ritual; the extra second makes the 60-second cooldown read
            // 59.
            Step(6);
            Step(1);
            Assert.Contains("Resting: 59 seconds", altar.GetHoverText());

            // Clearing the player's custom data removes the unlock, so the hover shows the unlock
            // hint.
            player.m_customData.Clear();
            Assert.Contains("Tame a wolf, or pet an existing ordinary tame wolf, to unlock", altar.GetHoverText());
        }

        [Fact]
        public void AltUseCyclesTheTier()
        {
            Player player = Start();
            WolfAltar altar = PlaceAltar(player);
            foreach (string tier in new[] { "1-star", "2-star", "0-star" })
            {
                // Alternate use steps the tier 0 → 1 → 2 and then wraps back to 0.
                Assert.True(altar.Interact(player, false, true));
                Assert.Contains(tier, altar.GetHoverText());
            }
        }

        [Fact]
        public void ReviewOpensAPopupThatBlocksInputAndNoTakesNothing()
        {
            Player player = Start();
            WolfAltar altar = PlaceAltar(player);
            Give(player, ZeroStar);
            Assert.True(altar.Interact(player, false, false));
            Assert.Contains("5 Wolf meat, 2 Wolf pelt, 5 Bone fragments", UnifiedPopup.Current.Text);
            // While the popup is shown, neither Player nor PlayerController TakeInput returns
            // true, so the player can't act; both are invoked by reflection.
            Assert.False(AccessTools.Method(typeof(Player), "TakeInput").Invoke(player, null) is true);
            Assert.False(AccessTools.Method(typeof(PlayerController), "TakeInput").Invoke(player.GetComponent<PlayerController>(), null) is true);
            UnifiedPopup.Current.No();
            Assert.False(UnifiedPopup.IsVisible());
            Assert.Equal(5, Count(player, "WolfMeat"));
            Assert.True(AccessTools.Method(typeof(Player), "TakeInput").Invoke(player, null) is true);

            // Pop closes the popup without Yes or No, and after a short step PopupOpen must still
            // clear.
            altar.Interact(player, false, false);
            UnifiedPopup.Pop();
            Step(0.1f);
            Assert.False(WolfAltar.PopupOpen);
        }

        [Fact]
        public void UseIsRefusedWhenLockedOutOfReachBusyOrMisconfigured()
        {
            Player player = Start();
            WolfAltar altar = PlaceAltar(player);
            Give(player, ZeroStar + ",TrophyWolf:2");
            // An unknown item name makes the recipe invalid at use time, and the refusal consumes
            // nothing.
            Plugin.Recipes[0].Value = "WolfMeat:5,Unknown:1";
            altar.Interact(player, false, false);
            Assert.Contains("This offering configuration is invalid; nothing consumed.", Output);
            Plugin.Recipes[0].Value = ZeroStar;
            // At z = -5 the player is out of reach, which reports the shared busy, resting or ward
            // message; z = -2 is within reach.
            player.transform.position = new Vector3(0, 0, -5);
            altar.Interact(player, false, false);
            Assert.Contains("The shrine is busy, resting or ward-protected.", Output);
            player.transform.position = new Vector3(0, 0, -2);
            Confirm(altar, player);
            Step(6);
            Assert.NotNull(Cub());
            // After the birth the altar is resting, so using it opens no popup.
            altar.Interact(player, false, false);
            Assert.False(UnifiedPopup.IsVisible());
            player.m_customData.Clear();
            altar.Interact(player, false, false);
            Assert.Contains("before using the shrine.", Output);
            // No refusal and no debit touched the two trophies, since the offering does not list
            // them.
            Assert.Equal(2, Count(player, "TrophyWolf"));
        }

        [Fact]
        public void OfferTakesTheOfferingGreedilyAndRefusesWithoutItOrGround()
        {
            Player player = Start();
            WolfAltar altar = PlaceAltar(player);
            // Without meat the confirm fails; meat is then added as two stacks of 3 and 4.
            Give(player, "WolfPelt:2,BoneFragments:5");
            Confirm(altar, player);
            Assert.Contains("You do not have the complete offering in your inventory.", Output);
            player.GetInventory().AddItem("WolfMeat", 3);
            player.GetInventory().AddItem("WolfMeat", 4);
            // A water level above the ground counts as no dry ground, and this is checked before
            // the debit, so all 7 meat remain.
            ZoneSystem.instance.m_waterLevel = 1;
            Confirm(altar, player);
            Assert.Contains("Clear dry ground beside the shrine before offering.", Output);
            Assert.Equal(7, Count(player, "WolfMeat"));

            ZoneSystem.instance.m_waterLevel = -1;
            Confirm(altar, player);
            // The 5 meat come from stacks of 3 and 2, leaving one stack of 2; pelts and bones are
            // used up completely.
            Assert.Equal(new[] { 2 }, player.GetInventory().GetAllItems().Select(i => i.m_stack));
            Assert.True(altar.Busy);
            Assert.Contains("The pack answers: a tamed 0-star cub is coming.", Output);
        }

        [Fact]
        public void AnotherPeerReservesThroughTheOwnerAndTakesOwnership()
        {
            Start();
            WolfAltar altar = PlaceAltar(Player.m_localPlayer);
            // Later actions come from peer 2, and reserving the altar must hand ownership of its
            // ZDO to that peer.
            ZNet.ActingPeer = 2;
            Player guest = Host.SpawnPlayer(new Vector3(2, 0, 0));
            WolfUnlock.Credit(guest);
            Give(guest, ZeroStar);
            Confirm(altar, guest);
            Assert.Equal(2, altar.GetComponent<ZNetView>().GetZDO().GetOwner());
            Assert.Empty(guest.GetInventory().GetAllItems());
            Step(6);
            Assert.True(Cub().IsTamed());
        }

        [Fact]
        public void BirthSpawnsATameHardyCubAfterTheRitualAndWaitsForGround()
        {
            Player player = Start();
            WolfAltar altar = PlaceAltar(player);
            Give(player, "WolfMeat:20,WolfPelt:8,WolfFang:4,TrophyWolf:2,Silver:4");
            // One alternate use selects the 1-star tier before confirming.
            altar.Interact(player, false, true);
            Confirm(altar, player);
            ZoneSystem.instance.m_waterLevel = 1;
            // With the ground flooded, the birth waits beyond the ritual time instead of spawning.
            Step(3, 3);
            Assert.Null(Cub());
            ZoneSystem.instance.m_waterLevel = -1;
            Step(2);
            Character cub = Cub();
            Assert.True(cub.IsTamed());
            Assert.Equal(2, cub.GetLevel());
            // 20 × 2 × 3 = 120: the level-2 cub's health is multiplied by the default factor 3,
            // and it is born at full health.
            Assert.Equal(20 * 2 * 3, cub.GetMaxHealth());
            Assert.Equal(1, cub.GetHealthPercentage());
            // The 1-star offering took 10 of the 20 meat.
            Assert.Equal(10, Count(player, "WolfMeat"));

            altar.Interact(player, false, false);
            Assert.False(UnifiedPopup.IsVisible());
            // After the 60-second rest the altar accepts a second offering, which takes the
            // remaining 10 meat.
            Step(60);
            Confirm(altar, player);
            Assert.Equal(0, Count(player, "WolfMeat"));
        }

        [Fact]
        public void AWardRefusesThoseItDoesNotPermit()
        {
            Player owner = Start();
            WolfAltar altar = PlaceAltar(owner);
            // A ward built at runtime whose creator is the owner; the stranger is refused until
            // added to the permitted list.
            GameObject ward = new GameObject("guard_stone");
            ward.AddComponent<Piece>().m_creator = owner.GetPlayerID();
            PrivateArea area = ward.AddComponent<PrivateArea>();
            Player stranger = Host.SpawnPlayer(new Vector3(2, 0, 0));
            WolfUnlock.Credit(stranger);
            altar.Interact(stranger, false, false);
            Assert.False(UnifiedPopup.IsVisible());
            Assert.Contains("ward-protected", Output);

            area.m_permitted.Add(stranger.GetPlayerID());
            altar.Interact(stranger, false, false);
            Assert.True(UnifiedPopup.IsVisible());
            UnifiedPopup.Current.No();

            // The ward's creator still passes with an empty permitted list.
            area.m_permitted.Clear();
            Player.m_localPlayer = owner;
            altar.Interact(owner, false, false);
            Assert.True(UnifiedPopup.IsVisible());
        }
    }
}
