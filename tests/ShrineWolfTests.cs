/*
 * Checks what the shrine does to wolves. A stored health factor scales a marked wolf's maximum
 * health within bounds, and a shrine cub grows into a tamed adult that keeps the mark, factor and
 * health fraction. A busy altar can't be removed, and destroying a paid altar returns its
 * offering. PaidAltar sets the recipe, places the altar and confirms, so each test starts with the
 * offering already taken.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace WolfShrine.Tests
{
    public class ShrineWolfTests : World
    {
        /// <summary>An unlocked player pays the 0-star offering at a placed altar.</summary>
        private static WolfAltar PaidAltar(string offering = "WolfMeat:5,WolfPelt:2,BoneFragments:5")
        {
            Player player = Start();
            // The recipe is set before Give, so the player receives exactly that offering.
            Plugin.Recipes[0].Value = offering;
            WolfAltar altar = PlaceAltar(player);
            Give(player, Plugin.Recipes[0].Value);
            Assert.True(altar.Interact(player, false, false));
            UnifiedPopup.Current.Yes();
            return altar;
        }

        [Fact]
        public void AShrineWolfHasItsStoredMultipleOfHealth()
        {
            Start();
            Character blessed = Host.Spawn("Wolf", new Vector3(5, 0, 0));
            Character wild = Host.Spawn("Wolf", new Vector3(-5, 0, 0));
            Character overblessed = Host.Spawn("Wolf", new Vector3(0, 0, 5));
            BlessedWolves.Mark(blessed, 2.5f);
            BlessedWolves.Mark(overblessed, 12);
            foreach (Character wolf in new[] { blessed, wild, overblessed }) wolf.SetLevel(2);
            // A level-2 wolf has 160 health; 2.5 × 160 = 400, while 12 is above the bound 10, so
            // that factor is ignored and health stays 160.
            Assert.Equal(400, blessed.GetMaxHealth());
            Assert.Equal(160, wild.GetMaxHealth());
            Assert.Equal(160, overblessed.GetMaxHealth());
        }

        [Fact]
        public void AShrineCubGrowsIntoAHardyTameAdultKeepingItsHealthFraction()
        {
            PaidAltar();
            // A wild cub serves as a control; it grows into the untamed 80-health adult.
            Host.Spawn("Wolf_cub", new Vector3(8, 0, 8));
            Step(6);
            Character cub = Character.GetAllCharacters().Single(BlessedWolves.FromShrine);
            cub.SetHealth(cub.GetMaxHealth() / 2);
            // After 61 seconds both cubs have grown and been replaced by adult wolves.
            Step(61);
            Assert.DoesNotContain(Character.GetAllCharacters(), c => c.name == "Wolf_cub(Clone)");
            // Sorted by max health, the wild adult (80) comes first and the shrine adult (240)
            // second.
            Character[] adults = Character.GetAllCharacters().Where(c => c.name == "Wolf(Clone)").OrderBy(c => c.GetMaxHealth()).ToArray();
            Assert.False(adults[0].IsTamed());
            Assert.Equal(80, adults[0].GetMaxHealth());
            Assert.False(BlessedWolves.FromShrine(adults[0]));
            ZDO data = adults[1].GetComponent<ZNetView>().GetZDO();
            Assert.True(adults[1].IsTamed());
            Assert.Equal(3, data.GetFloat(BlessedWolves.BonusKey, 0));
            Assert.True(data.GetBool(BlessedWolves.OriginKey, false));
            Assert.Equal(240, adults[1].GetMaxHealth());
            // Half health as a cub stays half health as an adult.
            Assert.Equal(0.5f, adults[1].GetHealthPercentage());
        }

        [Fact]
        public void ABusyAltarCannotBeRemoved()
        {
            WolfAltar altar = PaidAltar();
            Piece piece = altar.GetComponent<Piece>();
            Assert.False(piece.CanBeRemoved());
            Step(6);
            Assert.True(piece.CanBeRemoved());
            // ws_expiry holds realtimeSinceStartup in units of 1e-7 seconds; setting it 12 seconds
            // ahead makes the altar busy again.
            altar.GetComponent<ZNetView>().GetZDO().Set("ws_expiry", (long)((Time.realtimeSinceStartupAsDouble + 12) * 1e7));
            Assert.False(piece.CanBeRemoved());
        }

        [Fact]
        public void DestroyingAPaidAltarDropsItsOfferingOnceInFullStacks()
        {
            WolfAltar altar = PaidAltar("WolfMeat:45,WolfPelt:2");
            WearNTear wear = altar.GetComponent<WearNTear>();
            // The destroyed callback and Destroy both run, yet the offering must drop only once.
            wear.m_onDestroyed();
            wear.Destroy();
            var drops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(d => d.name + " " + d.m_itemData.m_stack);
            // 45 meat drops as stacks of 20, 20 and 5 beside the 2 pelts.
            Assert.Equal(new[] { "WolfMeat(Clone) 20", "WolfMeat(Clone) 20", "WolfMeat(Clone) 5", "WolfPelt(Clone) 2" }, drops.OrderBy(d => d));
            Assert.False(altar);
        }
    }
}
