using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the stand-in world with the plugin loaded as the host does: flat land at 0, sea at level 0 where x > 30.</summary>
static class Game
{
    public static Player Start(bool sceneFirst = false)
    {
        World.Ground = (x, z) => x > 30f ? -6f : 0f; World.Water = 0f;
        var player = World.Start(Path.Combine(AppContext.BaseDirectory, "Solrenia.FieldArtillery.dll"), sceneFirst);
        foreach (var (item, amount) in new[] { ("FineWood", 60), ("Bronze", 40), ("BronzeNails", 40), ("SurtlingCore", 10), ("LeatherScraps", 20), ("Coal", 50) })
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
        return player;
    }

    public static GameObject HammerPiece(string prefab) =>
        ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Single(p => p.name == prefab);

    /// <summary>Places a hammer piece as the player would, resources taken.</summary>
    public static GameObject Place(string prefab, Vector3 at) => Player.m_localPlayer.PlacePiece(HammerPiece(prefab).GetComponent<Piece>(), at, Quaternion.identity);

    /// <summary>Faces the named child and presses Use.</summary>
    public static void Use(GameObject root, string child) { Player.m_localPlayer.m_hovering = root.transform.Find(child).gameObject; Player.m_localPlayer.Use(); }
}
