// Stand-in for the game's own start-up, the host's part: the stock prefabs that the mod looks up by name, the ground and
// water heights, waking ObjectDB and ZNetScene, loading the plugins as BepInEx does, the local player, and the step that
// runs the player loop.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class World
{
    /// <summary>Ground height at (x, z), and the sea level (no sea where the ground lies above it).</summary>
    public static Func<float, float, float> Ground = (x, z) => 0f;
    public static float Water = -10000f;
    static GameObject stock; static readonly List<GameObject> items = new(), prefabs = new();

    /// <summary>Clears what the last start left, loads the plugin once (as BepInEx does before the game's scenes wake),
    /// then wakes ObjectDB and ZNetScene (ZNetScene first if asked) and makes the local player at the origin.</summary>
    public static Player Start(string plugin, bool sceneFirst = false)
    {
        Physics.groundAt = p => Ground(p.x, p.z);
        foreach (var g in Engine.all.Where(g => !g.transform.parent && !Engine.persistent.Contains(g)).ToArray()) Object.Destroy(g);
        ZInput.ReleaseAll(); MessageHud.Shown.Clear(); AudioSource.Played.Clear(); InventoryGui.Hide(); Chat.instance = null;
        Hud.radial = Menu.visible = Console.visible = TextInput.visible = false;
        if (!stock) { BuildStock(); BepInEx.Bootstrap.Chainloader.LoadPlugins(plugin); }
        var main = new GameObject("_GameMain"); main.SetActive(false);
        if (sceneFirst) main.AddComponent<ZNetScene>().m_prefabs = new(prefabs);
        main.AddComponent<ObjectDB>().m_items = new(items);
        if (!sceneFirst) main.AddComponent<ZNetScene>().m_prefabs = new(prefabs);
        main.SetActive(true);
        var go = new GameObject("Player"); go.transform.position = new Vector3(0f, Ground(0f, 0f), 0f);
        go.AddComponent<ZNetView>(); var player = go.AddComponent<Player>(); player.m_name = "Player";
        return Player.m_localPlayer = player;
    }

    public static void Step(float seconds) { for (int i = Mathf.Max(1, Mathf.RoundToInt(seconds / 0.02f)); i > 0; i--) Engine.Step(0.02f); }

    public static GameObject Spawn(string prefab, Vector3 position) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);

    static Transform Child(GameObject parent, string name) { var g = new GameObject(name); g.transform.SetParent(parent.transform, false); return g.transform; }

    static void BuildStock()
    {
        stock = new GameObject("Stock prefabs"); stock.SetActive(false); Object.DontDestroyOnLoad(stock);
        GameObject Prefab(string name, List<GameObject> list) { var g = Child(stock, name).gameObject; list.Add(g); return g; }
        Material Surface(string texture) => new("_MainTex", "_Color", "_BumpMap", "_Metallic", "_Glossiness") { name = texture, mainTexture = new Texture2D(256, 256) { name = texture }, color = Color.white };
        GameObject Item(string name, int stack, params string[] textures)
        {
            var g = Prefab(name, items); var data = g.AddComponent<ItemDrop>().m_itemData;
            data.m_shared.m_name = "$item_" + name.ToLowerInvariant(); data.m_shared.m_maxStackSize = stack; data.m_dropPrefab = g;
            if (textures.Length > 0) g.AddComponent<MeshRenderer>().sharedMaterials = textures.Select(Surface).ToArray();
            return g;
        }
        Piece.Requirement Cost(string item, int amount) => new() { m_resItem = items.Find(i => i.name == item).GetComponent<ItemDrop>(), m_amount = amount };
        foreach (var (name, stack) in new[] { ("FineWood", 50), ("Wood", 50), ("Bronze", 50), ("BronzeNails", 100), ("SurtlingCore", 50), ("Coal", 50), ("BoltIron", 100) }) Item(name, stack);
        Item("LeatherScraps", 50, "leatherscraps_d"); Item("SpearFlint", 1, "Planks1c", "flint"); Item("SpearBronze", 1, "BronzeSpear_d"); Item("Iron", 50, "iron_d");
        Child(Child(Item("CrossbowArbalest", 1), "attach").gameObject, "Unloaded").gameObject.AddComponent<MeshRenderer>().sharedMaterial = Surface("Arbalest_d");
        var hammer = new PieceTable(); Item("Hammer", 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer;

        var forge = Prefab("forge", prefabs); forge.AddComponent<Piece>().m_name = "Forge"; forge.AddComponent<CraftingStation>().m_name = "$piece_forge";
        var cart = Prefab("Cart", prefabs); var view = cart.AddComponent<ZNetView>(); view.m_persistent = true; view.m_type = ZDO.ObjectType.Prioritized;
        cart.AddComponent<Rigidbody>().mass = 20f; var body = cart.AddComponent<BoxCollider>(); body.center = new Vector3(0f, 0.6f, 0f); body.size = new Vector3(1.6f, 1.1f, 2.6f);
        var cartPiece = cart.AddComponent<Piece>(); cartPiece.m_name = "Cart"; cartPiece.m_icon = Sprite.Create(new Texture2D(64, 64) { name = "cart" }, new Rect(0f, 0f, 64f, 64f), Vector2.one * 0.5f);
        cartPiece.m_resources = new[] { Cost("Wood", 20), Cost("BronzeNails", 10) };
        cart.AddComponent<WearNTear>().m_health = 400f;
        var vagon = cart.AddComponent<Vagon>(); vagon.m_attachPoint = Child(cart, "AttachPoint"); vagon.m_attachPoint.localPosition = new Vector3(0f, 0.8f, 1.8f);
        var storage = Child(cart, "Container"); vagon.m_container = storage.gameObject.AddComponent<Container>();
        vagon.m_container.m_name = "Cart"; vagon.m_container.m_width = 6; vagon.m_container.m_height = 3; vagon.m_container.m_rootObjectOverride = view;
        vagon.m_container.m_bkg = Sprite.Create(new Texture2D(32, 32) { name = "cart_bkg" }, new Rect(0f, 0f, 32f, 32f), Vector2.one * 0.5f);
        storage.gameObject.AddComponent<AudioSource>().outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "SFX" };
        hammer.m_pieces.Add(forge); hammer.m_pieces.Add(cart);

        var kiln = Prefab("charcoal_kiln", prefabs); kiln.AddComponent<Smelter>();
        kiln.AddComponent<Piece>().m_icon = Sprite.Create(new Texture2D(64, 64) { name = "charcoal_kiln" }, new Rect(0f, 0f, 64f, 64f), Vector2.one * 0.5f);
        Prefab("Karve", prefabs).AddComponent<Ship>();
        foreach (var sfx in new[] { "sfx_build_hammer_wood", "sfx_arbalest_fire", "sfx_arbalest_reload" })
            Prefab(sfx, prefabs).AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create(sfx, 4410, 1, 44100, false) };
        var greydwarf = Prefab("Greydwarf", prefabs); greydwarf.AddComponent<ZNetView>();
        var monster = greydwarf.AddComponent<Character>(); monster.m_name = "Greydwarf"; monster.m_faction = Character.Faction.ForestMonsters; monster.m_health = 40f;
        var hitbox = greydwarf.AddComponent<BoxCollider>(); hitbox.center = new Vector3(0f, 0.9f, 0f); hitbox.size = new Vector3(0.8f, 1.8f, 0.8f);
    }
}
