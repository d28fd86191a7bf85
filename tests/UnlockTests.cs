/*
 * Checks how a player unlocks the altar: by taming a nearby wolf that was seen wild, or by petting
 * an ordinary tame wolf. Placing the altar then needs both the unlock and its cost. The unlock is
 * stored in the player's custom data and ZDO, and it adds the shrine to the player's available
 * pieces.
 */
using UnityEngine;
using Xunit;

namespace WolfShrine.Tests
{
    public class UnlockTests : World
    {
        [Fact]
        public void TamingANearbyWolfSeenWildUnlocksTheAltar()
        {
            Player player = Start(unlocked: false);
            Character wild = Host.Spawn("Wolf", new Vector3(10, 0, 0));
            Character far = Host.Spawn("Wolf", new Vector3(40, 0, 0));
            // This wolf is tamed before the first step, so it is never seen wild and doesn't
            // count.
            Character tame = Host.Spawn("Wolf", new Vector3(0, 0, 10));
            tame.SetTamed(true);
            Step(0.1f);
            // This wolf was seen wild, but at 40 units it is too far away when tamed.
            far.SetTamed(true);
            Step(0.5f, 2);
            Assert.False(WolfUnlock.Has(player));

            wild.SetTamed(true);
            Step(0.5f);
            // The unlock is stored as the string "1" in custom data and as a bool on the player's
            // ZDO.
            Assert.Equal("1", player.m_customData[WolfUnlock.Key]);
            Assert.True(player.GetComponent<ZNetView>().GetZDO().GetBool(WolfUnlock.Key, false));
            Assert.Contains("[Message] Altar of the Pack unlocked", Output);
            Assert.Contains(player.AvailablePieces, p => WolfUnlock.IsShrine(p));
        }

        [Fact]
        public void PettingOnlyAnOrdinaryTameWolfUnlocks()
        {
            Player player = Start(unlocked: false);
            Character wild = Host.Spawn("Wolf", new Vector3(2, 0, 0));
            Character blessed = Host.Spawn("Wolf", new Vector3(-2, 0, 0));
            blessed.SetTamed(true);
            BlessedWolves.Mark(blessed, 3);
            // Petting a wild wolf fails, and petting a shrine-marked tame wolf succeeds but does
            // not unlock.
            Assert.False(wild.GetComponent<Tameable>().Interact(player, false, false));
            Assert.True(blessed.GetComponent<Tameable>().Interact(player, false, false));
            Assert.False(WolfUnlock.Has(player));

            wild.SetTamed(true);
            wild.GetComponent<Tameable>().Interact(player, false, false);
            Assert.True(WolfUnlock.Has(player));
        }

        [Fact]
        public void PlacingTheAltarNeedsTheUnlockThenItsCosts()
        {
            Player player = Start(unlocked: false);
            Give(player, "Stone:20,Silver:5,TrophyWolf:1");
            // Placement fails while locked; after the unlock it consumes the whole cost, so a
            // second placement fails for lack of materials.
            Assert.Null(Host.Place(player, ShrinePrefab.Name, Vector3.zero));
            WolfUnlock.Credit(player);
            Assert.NotNull(Host.Place(player, ShrinePrefab.Name, Vector3.zero));
            Assert.Empty(player.GetInventory().GetAllItems());
            Assert.Null(Host.Place(player, ShrinePrefab.Name, Vector3.zero));
        }
    }
}
