// Stand-in for the modding library's build-piece manager and custom piece: the piece's prefab gets its Piece set up from the config and is added to the scene prefabs; pieces are listed by build table.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class PieceManager
    {
        private static PieceManager _instance;
        public static PieceManager Instance => _instance ?? (_instance = new PieceManager());

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        /// Every piece added, in order.
        public IReadOnlyList<CustomPiece> Pieces => _pieces;

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null || _pieces.Contains(customPiece)) return false;
            _pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            customPiece.ResolveRequirements();
            return true;
        }

        /// The pieces of one build table (e.g. "Hammer").
        public List<CustomPiece> GetPieces(string pieceTable) =>
            _pieces.Where(p => p.PieceTable == pieceTable).ToList();
    }
}

namespace Jotunn.Entities
{
    public partial class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; private set; }
        public string PieceTable { get; }
        public string Category { get; }
        public bool FixReference { get; }
        private readonly RequirementConfig[] _requirements;

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            FixReference = fixReference;
            PieceTable = pieceConfig.PieceTable;
            Category = pieceConfig.Category;
            Piece = piecePrefab.GetComponent<Piece>();
            if (Piece == null) Piece = piecePrefab.AddComponent<Piece>();
            if (pieceConfig.Name != null) Piece.m_name = pieceConfig.Name;
            if (pieceConfig.Description != null) Piece.m_description = pieceConfig.Description;
            if (pieceConfig.Icon != null) Piece.m_icon = pieceConfig.Icon;
            // The config's CraftingStation is never read, so the piece gets no crafting station,
            // unlike the library, which sets the piece's station from it.
            _requirements = pieceConfig.Requirements;
        }

        /// The config's requirements become the piece's resources once the item database has the items.
        internal void ResolveRequirements()
        {
            if (_requirements == null || _requirements.Length == 0 || ObjectDB.instance == null) return;
            var resources = new List<Piece.Requirement>();
            foreach (RequirementConfig req in _requirements)
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(req.Item);
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    Logger.LogWarning("Piece " + PiecePrefab.name + ": requirement " + req.Item + " is not an item");
                    continue;
                }
                // AmountPerLevel is dropped here and m_amountPerLevel keeps its default, unlike
                // the library, which copies it into the requirement.
                resources.Add(new Piece.Requirement { m_resItem = drop, m_amount = req.Amount, m_recover = req.Recover });
            }
            Piece.m_resources = resources.ToArray();
        }
    }
}

namespace Jotunn.Configs
{
    public partial class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public void AddRequirement(RequirementConfig requirementConfig)
        {
            if (requirementConfig != null) Requirements = Requirements.Append(requirementConfig).ToArray();
        }
    }

    public partial class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }
}
