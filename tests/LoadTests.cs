/*
 * Checks what the plugin sets up at game start: its Harmony patch, the hammer and scene
 * registration of both craft, the speedboat's piece, and the rules that hold vehicle input and
 * boarding. InHammer counts matching entries in the hammer's build list, so a duplicate
 * registration would show up as 2.
 */
using System.Linq;
using HarmonyLib;
using Solrenia.FieldArtillery;
using UnityEngine;
using Xunit;

public class LoadTests
{
    static int InHammer(string prefab) => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Count(p => p.name == prefab);

    [Fact]
    public void PluginPatchesTheGameAndRegistersBothCraft()
    {
        Game.Start();
        // The prefix on Player.SetControls must belong to this plugin's Harmony ID.
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), nameof(Player.SetControls))).Prefixes, p => p.owner == Plugin.Id);
        foreach (var prefab in new[] { GyrocopterAssets.PrefabId, SurtlingSpeedboat.Prefab })
        { Assert.Equal(1, InHammer(prefab)); Assert.NotNull(ZNetScene.instance.GetPrefab(prefab)); }
    }

    [Fact]
    public void SpeedboatPieceIsBuiltFromTheMountedGunOnceInEitherWakeOrder()
    {
        Game.Start(sceneFirst: true);
        // Copying the ObjectDB into itself repeats registration after the scene woke first, and
        // both counts must stay at one.
        ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
        Assert.Equal(1, InHammer(SurtlingSpeedboat.Prefab));
        Assert.Equal(1, ZNetScene.instance.m_prefabs.Count(p => p.name == SurtlingSpeedboat.Prefab));
        var prefab = ZNetScene.instance.GetPrefab(SurtlingSpeedboat.Prefab);
        var piece = prefab.GetComponent<Piece>();
        Assert.Equal(("Surtling Speedboat", "$piece_forge", 750f, true, "polybolos"),
            (piece.m_name, piece.m_craftingStation.m_name, prefab.GetComponent<WearNTear>().m_health, piece.m_waterPiece, piece.m_icon.name));
        // Resources are compared in order as name:amount pairs.
        Assert.Equal(new[] { "FineWood:32", "Bronze:14", "BronzeNails:24", "SurtlingCore:4", "LeatherScraps:6" },
            piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
        Assert.NotNull(prefab.GetComponent<CarriageLoading>()); Assert.NotNull(prefab.GetComponent<SpeedboatImpact>());
        // Only the second space-separated word of the single engine clip's name is checked.
        Assert.Equal("surtling-engine", prefab.GetComponentsInChildren<AudioSource>(true).Single().clip.name.Split(' ')[1]);

        var boat = Game.Place(SurtlingSpeedboat.Prefab, new Vector3(40f, 0f, 0f));
        // The placed boat carries the Gyrocopter logic in marine mode alongside the Gun, whose
        // m_prefab names the boat prefab.
        Assert.True(boat.GetComponent<Gyrocopter>().Valid && boat.GetComponent<Gyrocopter>().Marine);
        Assert.Equal(SurtlingSpeedboat.Prefab, boat.GetComponent<Gun>().m_prefab);
    }

    [Fact]
    public void MenusAndChatHoldVehicleInputAndTowingBlocksBoarding()
    {
        var player = Game.Start();
        // Each open state alone must block vehicle input, and closing it must clear the block.
        foreach (var open in new System.Action<bool>[] { v => Hud.radial = v, v => Menu.visible = v, v => Console.visible = v, v => TextInput.visible = v, v => Chat.instance = new Chat { focused = v } })
        { open(true); Assert.True(VehicleUse.InputBlocked()); open(false); }
        Assert.False(VehicleUse.InputBlocked());

        var craft = Game.Place(GyrocopterAssets.PrefabId, new Vector3(2f, 0f, 0f));
        Game.Use(craft, "Coal hopper hatch"); InventoryGui.Current.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coal"), 5); InventoryGui.Hide();
        var cart = World.Spawn("Cart", new Vector3(-3f, 0f, 0f));
        player.transform.position = new Vector3(1f, 0f, 0f);
        // While attached to the cart, the player is refused the pilot seat. A second use detaches
        // them, and boarding then succeeds.
        Game.Use(cart, "AttachPoint");
        Game.Use(craft, "Pilot controls");
        Assert.False(player.IsAttached());
        Game.Use(cart, "AttachPoint");
        Game.Use(craft, "Pilot controls");
        Assert.True(player.IsAttached());
        // With chat focused, a held Jump is ignored for 2 s and the craft stays landed. Unfocusing
        // lets the same held key lift it.
        Chat.instance = new Chat { focused = true };
        ZInput.Press("Jump"); World.Step(2f);
        Assert.True(craft.GetComponent<Gyrocopter>().IsLanded);
        Chat.instance.focused = false; World.Step(2f);
        Assert.False(craft.GetComponent<Gyrocopter>().IsLanded);
    }
}
