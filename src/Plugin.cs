/*
 * Plugin entry point: it binds admin-only config for the three tier recipes, the health
 * multiplier, the ritual delay and the cooldown, then applies every Harmony patch in the assembly.
 * The altar piece is registered once vanilla prefabs are loaded. RitualPolicy holds pure rules:
 * the tier range and its level, health scaling, recipe parsing, how much to take from each stack,
 * and reservation checks. ShrinePrefab.Register clones a stone floor piece and builds altar blocks
 * from its largest mesh. It then mounts a stripped copy of the wolf trophy, runes and a dim light,
 * and attaches WolfAltar. Each frame, Plugin.Update clears the popup flag once the popup is gone
 * and drives WolfUnlock.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WolfShrine
{
    /// <summary>Bounded, deterministic ritual policy. Health is a fuller-capacity multiplier.</summary>
    internal static class RitualPolicy
    {
        /// <summary>
        /// Tiers 0 to 2 are the star counts; Level adds 1 because the game's level 1 is a zero-star
        /// creature, so tier 2 gives level 3.
        /// </summary>
        internal const int MaxTier = 2;
        internal static bool Tier(int tier) => 0 <= tier && tier <= MaxTier;
        internal static int Level(int tier)
        {
            if (!Tier(tier)) throw new ArgumentOutOfRangeException(nameof(tier));
            return tier + 1;
        }
        /// <summary>
        /// Leaves native unchanged unless native is positive, the factor is within 1..10 and the
        /// product is finite. Example: 100 × 3 gives 300, while a factor of 0.5 leaves 100.
        /// </summary>
        internal static float Health(float native, float factor)
        {
            float h = native * factor;
            return native > 0 && factor >= 1 && factor <= 10
                && !float.IsNaN(h) && !float.IsInfinity(h) ? h : native;
        }
        /// <summary>
        /// Parses comma-separated "Prefab:amount" pairs, and any bad part makes the whole result
        /// null. Names may hold only letters, digits and underscores. Amounts must be plain digits
        /// from 1 to 999, since NumberStyles.None rejects signs and spaces. Duplicate names
        /// (compared case-sensitively) are rejected, and there must be 1 to 12 entries.
        /// "WolfMeat:5, WolfPelt:2" works because each part is trimmed. An empty string, a trailing
        /// comma or "WolfMeat : 5" all give null.
        /// </summary>
        internal static Dictionary<string, int> Recipe(string value)
        {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string part in value.Split(','))
            {
                string[] pair = part.Trim().Split(':');
                int amount;
                if (pair.Length != 2 || pair[0].Length == 0 ||
                    pair[0].Any(c => !char.IsLetterOrDigit(c) && c != '_') ||
                    !int.TryParse(pair[1], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out amount) ||
                    amount < 1 || amount > 999 || result.ContainsKey(pair[0])) return null;
                result.Add(pair[0], amount);
            }
            return result.Count > 0 && result.Count <= 12 ? result : null;
        }
        /// <summary>
        /// identities[i] and amounts[i] describe one stack. Each cost takes from stacks in order
        /// until it is paid, and the result holds how much to remove from each stack. Nothing is
        /// changed here. Example: WolfMeat stacks of 3 and 4 against a cost of 5 give [3, 2]. The
        /// result is null if the inputs are invalid or any cost cannot be covered.
        /// </summary>
        internal static int[] Debit(string[] identities, int[] amounts, IReadOnlyDictionary<string, int> costs)
        {
            if (identities.Length != amounts.Length || amounts.Any(a => a <= 0) || costs.Count == 0 ||
                costs.Any(p => p.Key.Length == 0 || p.Value <= 0)) return null;
            int[] result = new int[amounts.Length];
            foreach (KeyValuePair<string, int> cost in costs)
            {
                int remaining = cost.Value;
                for (int i = 0; i < identities.Length && remaining > 0; i++)
                    if (identities[i] == cost.Key)
                    {
                        int take = Math.Min(amounts[i], remaining);
                        result[i] = take;
                        remaining -= take;
                    }
                if (remaining > 0) return null;
            }
            return result;
        }
        /// <summary>
        /// The reach limit is 4 m (16 squared). Both the cooldown and lease times must be at or
        /// before now, and nothing may be pending.
        /// </summary>
        internal static bool CanReserve(bool owner, bool access, bool alive, double distanceSquared,
            int tier, bool pending, double cooldown, double lease, double now)
            => owner && access && alive && distanceSquared >= 0
            && distanceSquared <= 16 && Tier(tier) && !pending
            && cooldown <= now && lease <= now;
    }

    /// <summary>
    /// Every client and server must run this mod, and versions must match down to the patch number.
    /// </summary>
    [BepInPlugin(Id, "Altar of the Pack", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "com.gartatia.wolfshrine";
        public const string Version = "0.1.2";
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// In tier order: zero-star, one-star, two-star.
        /// </summary>
        internal static ConfigEntry<string>[] Recipes;
        internal static ConfigEntry<float> HealthBonus, RitualSeconds, Cooldown;
        private Harmony patches;

        private void Awake()
        {
            Log = Logger;
            // Shared attribute: only admins can change these entries in game, and Jotunn syncs
            // them from the server.
            ConfigurationManagerAttributes admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            Recipes = new[] {
                Config.Bind("Offerings", "ZeroStar", "WolfMeat:5,WolfPelt:2,BoneFragments:5",
                    new ConfigDescription("0-star cub offering, exact prefab:amount pairs. Server synchronized.", null, admin)),
                Config.Bind("Offerings", "OneStar", "WolfMeat:10,WolfPelt:4,WolfFang:2,TrophyWolf:1,Silver:2",
                    new ConfigDescription("1-star cub offering.", null, admin)),
                Config.Bind("Offerings", "TwoStar", "WolfMeat:20,WolfPelt:8,WolfFang:5,TrophyWolf:2,Silver:5",
                    new ConfigDescription("2-star cub offering.", null, admin))
            };
            // The 1 to 10 range matches the range Bonus and Health accept, so a configured value
            // is never dropped back to 1.
            HealthBonus = Config.Bind("Balance", "ShrineWolfHealthMultiplier", 3f,
                new ConfigDescription("Health relative to an ordinary wolf of the same star tier. Stored on each shrine-born cub; follows it into adulthood. Damage unchanged; wild/bred wolves unchanged.",
                    new AcceptableValueRange<float>(1, 10), admin));
            RitualSeconds = Config.Bind("Balance", "RitualSeconds", 6f,
                new ConfigDescription("Delay before the cub appears; blocked exits wait without consuming again.", new AcceptableValueRange<float>(1, 60), admin));
            Cooldown = Config.Bind("Balance", "CooldownSeconds", 60f,
                new ConfigDescription("Per-shrine cooldown after birth.", new AcceptableValueRange<float>(0, 3600), admin));
            patches = new Harmony(Id);
            patches.PatchAll();
            // Register removes itself from this event, so it runs once.
            PrefabManager.OnVanillaPrefabsAvailable += ShrinePrefab.Register;
            Logger.LogInfo("Altar of the Pack 0.1.2 loaded: born-tame 0/1/2-star cubs; default 3x health through adulthood.");
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= ShrinePrefab.Register;
            // The null check covers the case where Awake failed before patches was assigned.
            patches?.UnpatchSelf();
        }

        private void Update()
        {
            // Without this reset, the input patches would keep blocking the player after the popup
            // closes some other way or the player is gone.
            if (WolfAltar.PopupOpen &&
                (!Player.m_localPlayer || !UnifiedPopup.IsVisible())) WolfAltar.PopupOpen = false;
            WolfUnlock.Update();
        }
    }

    internal static class ShrinePrefab
    {
        internal const string Name = "WolfShrine_AltarOfThePack";

        internal static void Register()
        {
            // Unsubscribing first means registration is tried only once, even if it throws.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // Any failure is logged and leaves the shrine unregistered instead of escaping into
            // Jotunn's event.
            try
            {
                GameObject trophy = PrefabManager.Instance.GetPrefab("TrophyWolf");
                GameObject cub = PrefabManager.Instance.GetPrefab("Wolf_cub");
                // The cub prefab is fetched only to check that it has Character and Growup.
                if (!trophy || !cub || !cub.GetComponent<Character>() || !cub.GetComponent<Growup>())
                    throw new InvalidOperationException("Native wolf cub/trophy prefabs are missing.");
                // The empty station here, and the null set on the piece below, let the altar be
                // built without a crafting station nearby.
                CustomPiece piece = new CustomPiece(Name, "stone_floor_2x2", new PieceConfig
                {
                    Name = "Altar of the Pack",
                    Description = "Unlock by taming a wolf, or petting an existing ordinary tame wolf. Offer wolf remains to summon a born-tamed, hardy wolf cub. All three star tiers available. Use to review; alternate use changes the selected tier.",
                    PieceTable = "Hammer", Category = "Crafting", CraftingStation = "",
                    Requirements = new[] {
                        new RequirementConfig("Stone", 20, 0, true),
                        new RequirementConfig("Silver", 5, 0, true),
                        new RequirementConfig("TrophyWolf", 1, 0, true) }
                });
                GameObject prefab = piece.PiecePrefab;
                prefab.GetComponent<Piece>().m_icon = trophy.GetComponent<ItemDrop>().m_itemData.GetIcon();
                prefab.GetComponent<Piece>().m_craftingStation = null;
                prefab.GetComponent<Piece>().m_groundOnly = false;
                WearNTear wear = prefab.GetComponent<WearNTear>();
                // Takes the intact-state object when WearNTear has one, otherwise the whole
                // prefab. It skips meshes flat in any axis and picks the one with the largest
                // bounds diagonal.
                MeshFilter source = (wear && wear.m_new ? wear.m_new : prefab).GetComponentsInChildren<MeshFilter>(true)
                    .Where(f => f.sharedMesh && f.GetComponent<MeshRenderer>() && f.sharedMesh.bounds.size.x > 0.001f
                        && f.sharedMesh.bounds.size.y > 0.001f && f.sharedMesh.bounds.size.z > 0.001f)
                    .OrderByDescending(f => f.sharedMesh.bounds.size.sqrMagnitude)
                    .FirstOrDefault();
                if (source)
                {
                    // Altar body, capstone and headstone shaped from the native stone mesh.
                    StoneBlock(prefab.transform, "Hewn altar body", source, new Vector3(0, .48f, 0), new Vector3(1.42f, .52f, 1.04f), .72f);
                    // Sizes are in metres; the capstone is wider and flatter than the body, and
                    // the headstone stands thin at the back (z .43).
                    StoneBlock(prefab.transform, "Offering capstone", source, new Vector3(0, .79f, -.04f), new Vector3(1.66f, .18f, 1.25f), .80f);
                    StoneBlock(prefab.transform, "Wolf headstone", source, new Vector3(0, 1.18f, .43f), new Vector3(1.16f, 1.05f, .25f), .66f);
                }
                else Plugin.Log.LogWarning("Native stone mesh unavailable; retaining native altar base instead of preventing shrine registration.");
                // Looks first for a child named "attach", then one named "visual", then the first
                // renderer's transform.
                Transform anchor = trophy.transform.Find("attach") ?? trophy.transform.Find("visual") ?? trophy.GetComponentInChildren<Renderer>(true)?.transform;
                if (!anchor) throw new InvalidOperationException("Wolf trophy has no safe detachable visual.");
                GameObject visual = UnityEngine.Object.Instantiate(anchor.gameObject, prefab.transform, false);
                visual.name = "Shrine wolf trophy";
                // Sits on the headstone when the stone blocks exist, and lower over the plain base
                // when they do not.
                visual.transform.localPosition = new Vector3(0, source ? 1.28f : .60f, .19f);
                visual.transform.localRotation = Quaternion.Euler(0, 180, 0);
                visual.transform.localScale = Vector3.one * .65f;
                // The copy keeps no scripts or physics. DestroyImmediate removes them at once,
                // because Destroy is deferred to the end of the frame.
                foreach (MonoBehaviour b in visual.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(b);
                foreach (Collider c in visual.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (Rigidbody r in visual.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(r);
                // A shade of 1 keeps the trophy's colour but removes emission and gloss.
                foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
                    r.sharedMaterials = r.sharedMaterials.Select(m => Matte(m, 1)).ToArray();
                visual.SetActive(true);
                if (source) Runes(prefab.transform);
                GameObject lightObject = new GameObject("Shrine light");
                lightObject.transform.SetParent(prefab.transform, false);
                lightObject.transform.localPosition = new Vector3(0, 1.05f, -.48f);
                Light shrineLight = lightObject.AddComponent<Light>();
                shrineLight.color = new Color(.16f, .42f, .66f);
                shrineLight.range = 1.6f;
                shrineLight.intensity = .12f;
                prefab.AddComponent<WolfAltar>();
                // A rejected piece throws into the catch, so the failure is logged like any other.
                if (!PieceManager.Instance.AddPiece(piece)) throw new InvalidOperationException("Shrine piece registration rejected.");
                Plugin.Log.LogInfo("Registered Altar of the Pack in Hammer/Crafting: wolf-taming unlock, no crafting station; native Wolf_cub verified.");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("Wolf shrine registration failed; no ritual is available. " + exception);
            }
        }

        /// <summary>
        /// Works on a copy, so the shared source material is untouched. RGB is scaled and alpha
        /// kept, and each property is set only if the shader has it. Example: a shade of .72 on (1,
        /// .5, .25) gives (.72, .36, .18).
        /// </summary>
        private static Material Matte(Material source, float shade)
        {
            if (!source) return source;
            Material material = new Material(source) { name = "WolfShrine matte " + source.name };
            if (material.HasProperty("_Color"))
            {
                Color c = material.GetColor("_Color");
                material.SetColor("_Color", new Color(c.r * shade, c.g * shade, c.b * shade, c.a));
            }
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .08f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0);
            material.DisableKeyword("_EMISSION");
            return material;
        }

        /// <summary>
        /// Scales the mesh so its bounds match size exactly, then shifts it so the bounds centre
        /// lands on centre. Example: bounds 2 × .2 × 2 centred at y .1, shaped to 1.42 × .52 × 1.04
        /// at y .48, give a scale of (.71, 2.6, .52) and a local y of .48 − .26 = .22. The collider
        /// uses the same mesh so the block is solid.
        /// </summary>
        private static void StoneBlock(Transform parent, string name, MeshFilter source, Vector3 centre, Vector3 size, float shade)
        {
            Mesh mesh = source.sharedMesh;
            Bounds bounds = mesh.bounds;
            if (bounds.size.x <= .001f || bounds.size.y <= .001f || bounds.size.z <= .001f)
                throw new InvalidOperationException("Native stone mesh has invalid bounds.");
            GameObject block = new GameObject(name) { layer = parent.gameObject.layer };
            block.transform.SetParent(parent, false);
            Vector3 scale = new Vector3(size.x / bounds.size.x, size.y / bounds.size.y, size.z / bounds.size.z);
            block.transform.localScale = scale;
            block.transform.localPosition = centre - Vector3.Scale(bounds.center, scale);
            block.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = block.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = source.GetComponent<MeshRenderer>().sharedMaterials
                .Select(m => Matte(m, shade)).ToArray();
            block.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        private static void Runes(Transform parent)
        {
            // Tries Unlit/Color first and Sprites/Default second; if neither is found, the altar
            // is left without runes.
            Shader shader = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
            if (!shader)
            {
                Plugin.Log.LogWarning("Rune shader unavailable; retaining the stone/trophy altar without rune inlays.");
                return;
            }
            Material rune = new Material(shader) { name = "WolfShrine muted blue rune", color = new Color(.12f, .48f, .64f) };
            // Each array is one polyline in glyph-local metres, at most .08 wide and .18 tall.
            Vector2[][] strokes = {
                new[] { new Vector2(0, 0), new Vector2(0, .18f), new Vector2(.08f, .14f), new Vector2(0, .10f) },
                new[] { new Vector2(0, 0), new Vector2(0, .18f), new Vector2(.08f, .15f), new Vector2(.08f, 0) },
                new[] { new Vector2(0, 0), new Vector2(0, .18f), new Vector2(.08f, .12f) },
                new[] { new Vector2(0, 0), new Vector2(0, .18f), new Vector2(.08f, .18f), new Vector2(0, .18f), new Vector2(0, .10f), new Vector2(.06f, .10f) }
            };
            for (int glyph = 0; glyph < strokes.Length; glyph++)
            {
                GameObject go = new GameObject("Carved pack rune " + glyph) { layer = parent.gameObject.layer };
                go.transform.SetParent(parent, false);
                LineRenderer line = go.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.sharedMaterial = rune;
                line.widthMultiplier = .018f;
                line.positionCount = strokes[glyph].Length;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                for (int p = 0; p < strokes[glyph].Length; p++)
                    line.SetPosition(p, new Vector3(-.45f + glyph * .28f + strokes[glyph][p].x, .46f + strokes[glyph][p].y, -.545f));
            }
        }
    }
}
