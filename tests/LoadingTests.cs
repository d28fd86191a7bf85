/*
 * Checks the plugin's life cycle in a simulated host. Loading writes the config file with its
 * defaults and applies its patches, destroying the plugin removes them, and a reload reads edited
 * values back, clamping a value that is out of range. Starting a world must register the altar as
 * a hammer piece with its cost, colliders, display-only trophy, lines and light. A world without
 * the cub prefab must register nothing and log an error instead.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WolfShrine.Tests
{
    public class LoadingTests : World
    {
        [Fact]
        public void LoadBindsSettingsAppliesPatchesAndUnloadRemovesThem()
        {
            Plugin plugin = Load();
            string config = File.ReadAllText(ConfigPath);
            foreach (string key in new[] { "[Offerings]", "ZeroStar = WolfMeat:5,WolfPelt:2,BoneFragments:5", "OneStar = ", "TwoStar = ",
                "[Balance]", "ShrineWolfHealthMultiplier = 3", "RitualSeconds = 6", "CooldownSeconds = 60", "## Per-shrine cooldown after birth." })
                Assert.Contains(key, config);
            // Exactly eight patched methods must list Plugin.Id among their owners; patches by
            // other owners on the same methods are not counted.
            Assert.Equal(8, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id)));
            Assert.Contains("[Info: Altar of the Pack] Altar of the Pack 0.1.2 loaded", Output);

            // Destroying the plugin's GameObject must remove every patch, and a world started
            // afterwards must no longer register the altar prefab.
            Object.Destroy(plugin.gameObject);
            Assert.False(Harmony.HasAnyPatches(Plugin.Id));
            Host.StartWorld();
            Assert.Null(ZNetScene.instance.GetPrefab(ShrinePrefab.Name));

            // RitualSeconds moves to 20, which is in range and kept; the multiplier moves to 50,
            // which the reload clamps to 10.
            File.WriteAllText(ConfigPath, config.Replace("RitualSeconds = 6", "RitualSeconds = 20").Replace("ShrineWolfHealthMultiplier = 3", "ShrineWolfHealthMultiplier = 50"));
            Load();
            Assert.Equal(20f, Plugin.RitualSeconds.Value);
            // ShrineWolfHealthMultiplier is read back through HealthBonus, so 50 arrives as the
            // upper bound 10, and the clamped value is written back to the file.
            Assert.Equal(10f, Plugin.HealthBonus.Value);
            Assert.Contains("ShrineWolfHealthMultiplier = 10", File.ReadAllText(ConfigPath));
        }

        /// <summary>
        /// The hammer item's build-piece list, where registration is expected to append the altar.
        /// </summary>
        private static System.Collections.Generic.List<GameObject> HammerPieces
            => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;

        [Fact]
        public void RegistrationBuildsTheAltarIntoTheHammerTable()
        {
            Load();
            Host.StartWorld();
            GameObject altar = ZNetScene.instance.GetPrefab(ShrinePrefab.Name);
            Assert.Contains(altar, HammerPieces);
            Piece piece = altar.GetComponent<Piece>();
            // Resources are compared in order as "name amount" strings.
            Assert.Equal(new[] { "Stone 20", "Silver 5", "TrophyWolf 1" }, piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
            // No crafting station is required to place the altar.
            Assert.Null(piece.m_craftingStation);
            Assert.NotNull(altar.GetComponent<WolfAltar>());
            foreach (string block in new[] { "Hewn altar body", "Offering capstone", "Wolf headstone" })
                Assert.NotNull(altar.transform.Find(block).GetComponent<MeshCollider>());
            GameObject trophy = altar.transform.Find("Shrine wolf trophy").gameObject;
            Assert.NotEmpty(trophy.GetComponentsInChildren<Renderer>(true));
            // The trophy copy keeps its renderers but has no scripts, colliders or rigidbodies, so
            // it only displays.
            Assert.Empty(trophy.GetComponentsInChildren<MonoBehaviour>(true));
            Assert.Empty(trophy.GetComponentsInChildren<Collider>(true));
            Assert.Empty(trophy.GetComponentsInChildren<Rigidbody>(true));
            Assert.Equal(4, altar.GetComponentsInChildren<LineRenderer>(true).Length);
            Assert.NotNull(altar.transform.Find("Shrine light").GetComponent<Light>());
            Assert.Contains("[Info: Altar of the Pack] Registered Altar of the Pack in Hammer/Crafting", Output);
        }

        [Fact]
        public void RegistrationWithoutTheCubLogsAndRegistersNothing()
        {
            Load();
            // Starts a world without the Wolf_cub prefab, which the ritual needs to spawn its cub.
            Host.StartWorld("Wolf_cub");
            Assert.Contains("[Error: Altar of the Pack] Wolf shrine registration failed; no ritual is available.", Output);
            Assert.Null(ZNetScene.instance.GetPrefab(ShrinePrefab.Name));
            // The hammer table keeps only the one piece it already had.
            Assert.Single(HammerPieces);
        }
    }
}
