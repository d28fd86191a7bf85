using System;
using System.IO;
using UnityEngine;
using Xunit;

// The stand-ins hold static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WolfShrine.Tests
{
    /// <summary>Each test starts from a fresh world, a fresh config file and captured output.</summary>
    public abstract class World
    {
        protected const string ConfigPath = "BepInEx/config/com.gartatia.wolfshrine.cfg";
        private readonly StringWriter output = new StringWriter();
        protected string Output => output.ToString();

        protected World()
        {
            Engine.Unload();
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            WolfAltar.PopupOpen = false;
            Console.SetOut(output);
        }

        /// <summary>BepInEx's part: the plug-in is added to a GameObject.</summary>
        protected static Plugin Load() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        /// <summary>Loads the plug-in, starts the world and spawns an unlocked local player at the origin's side.</summary>
        protected static Player Start(bool unlocked = true)
        {
            Load();
            Host.StartWorld();
            Player player = Host.SpawnPlayer(new Vector3(0, 0, -2));
            if (unlocked) WolfUnlock.Credit(player);
            return player;
        }

        /// <summary>Places the altar with its materials given to the player first.</summary>
        protected static WolfAltar PlaceAltar(Player player)
        {
            Give(player, "Stone:20,Silver:5,TrophyWolf:1");
            return Host.Place(player, ShrinePrefab.Name, Vector3.zero).GetComponent<WolfAltar>();
        }

        protected static void Give(Player player, string items)
        {
            foreach (var pair in RitualPolicy.Recipe(items)) player.GetInventory().AddItem(pair.Key, pair.Value);
        }

        protected static void Step(float seconds, int frames = 1)
        {
            for (int i = 0; i < frames; i++) Engine.Step(seconds);
        }
    }
}
