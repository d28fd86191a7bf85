// Stand-in for Jotunn, the modding helper library: the events, managers and piece configs that the
// plug-in uses, over the stand-in game. Not the real library.
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Patch }

    /// <summary>
    /// The level and strictness are ignored and nothing is checked here; Jotunn compares the mod's
    /// version between client and server on connecting and refuses a mismatch.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute { public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness) { } }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes { public bool? IsAdminOnly; }

    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
    }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        internal readonly string PieceTable;
        /// <summary>Clones the base prefab as an inactive prefab named name and applies the config.</summary>
        public CustomPiece(string name, string basePrefabName, PieceConfig pieceConfig)
        {
            GameObject source = Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            PiecePrefab = UnityEngine.Object.Instantiate(source, source.transform.parent, false);
            PiecePrefab.name = name;
            Piece piece = PiecePrefab.GetComponent<Piece>();
            piece.m_name = pieceConfig.Name;
            piece.m_description = pieceConfig.Description;
            if (pieceConfig.CraftingStation == "") piece.m_craftingStation = null;
            piece.m_resources = pieceConfig.Requirements.Select(r => new Piece.Requirement
            { m_resItem = ObjectDB.instance.GetItemPrefab(r.Item).GetComponent<ItemDrop>(), m_amount = r.Amount, m_recover = r.Recover }).ToArray();
            PieceTable = pieceConfig.PieceTable;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        public GameObject GetPrefab(string name) => ZNetScene.instance.GetPrefab(name);
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        /// <summary>Registers the prefab with ZNetScene and adds it to its piece table; false for a name already there.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (ZNetScene.instance.GetPrefab(customPiece.PiecePrefab.name)) return false;
            ZNetScene.instance.m_prefabs.Add(customPiece.PiecePrefab);
            ObjectDB.instance.GetItemPrefab(customPiece.PieceTable).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(customPiece.PiecePrefab);
            return true;
        }
    }
}
