// Plays the host's part through the stand-ins in stubs/: BepInEx loads the plug-in, the game starts
// a world, and a player tames a wolf, builds the altar, makes the 0-star offering and waits.
using System;
using System.Linq;
using UnityEngine;
using WolfShrine;

// Awake runs as soon as the plug-in is added, before StartWorld builds the world and raises the
// vanilla-prefabs event.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Host.StartWorld();
Player player = Host.SpawnPlayer(new Vector3(0, 0, -2));
// Fills the inventory from the fixed name:count list plus the first configured recipe, which adds
// nothing when it gives null.
foreach (var item in RitualPolicy.Recipe("Stone:20,Silver:5,TrophyWolf:1").Concat(RitualPolicy.Recipe(Plugin.Recipes[0].Value) ?? new()))
    player.GetInventory().AddItem(item.Key, item.Value);

Console.WriteLine("> A wild wolf is tamed nearby.");
Character wolf = Host.Spawn("Wolf", new Vector3(6, 0, 0));
Engine.Step(0.5f);
wolf.SetTamed(true);
Engine.Step(0.5f);

Console.WriteLine("> The player builds the altar.");
GameObject placed = Host.Place(player, ShrinePrefab.Name, Vector3.zero);
// Place returns null when the player lacks the requirements.
if (!placed) { Console.WriteLine("Placing the altar was refused."); return; }
WolfAltar altar = placed.GetComponent<WolfAltar>();
Console.WriteLine(altar.GetHoverText());
Console.WriteLine("> The player uses the altar.");
altar.Interact(player, false, false);
// A popup is shown only if Interact pushed one, and Yes runs its callback.
if (UnifiedPopup.IsVisible())
{
    Console.WriteLine(UnifiedPopup.Current.Text);
    Console.WriteLine("> The player answers yes.");
    UnifiedPopup.Current.Yes();
}

// The tamed wild wolf is also named Wolf(Clone), so FromShrine is what tells the altar's creatures
// apart.
Character Find(string name) => Character.GetAllCharacters().FirstOrDefault(c => c.name == name && BlessedWolves.FromShrine(c));
void Show(string what, Character c) => Console.WriteLine(what + ": tamed=" + c.IsTamed() + ", level=" + c.GetLevel() + ", maxHealth=" + c.GetMaxHealth());
Character cub = null, adult = null;
// Each step is one simulated second, for at most an hour; the assignment in the condition ends the
// loop once a cub exists.
for (int second = 0; second < 3600 && !(cub = Find("Wolf_cub(Clone)")); second++) Engine.Step(1);
if (!cub) { Console.WriteLine("No cub was born."); return; }
Show("Cub", cub);
for (int second = 0; second < 3600 && !(adult = Find("Wolf(Clone)")); second++) Engine.Step(1);
Show("Adult", adult);
