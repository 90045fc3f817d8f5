// Stand-in for Valheim's items, pieces and containers: ObjectDB, ItemDrop, Piece, WearNTear, Container with its open RPCs,
// Inventory, Vagon (the cart), Ship, ZSFX, hit data and the interaction interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface IDestructible { void Damage(HitData hit); }
public interface IDoodadController
{
    void OnUseStop(Player player); void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent(); Vector3 GetPosition(); bool IsValid();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    [MethodImpl(MethodImplOptions.NoInlining)] void Awake() => instance = this;
    /// <summary>
    /// Copies only the item list, where the game's version also copies recipes and other data.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void CopyOtherDB(ObjectDB other) => m_items = new(other.m_items);
    void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item && item.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();
    [Serializable] public class ItemData { public int m_stack = 1; public GameObject m_dropPrefab; public SharedData m_shared = new(); public ItemData Clone() => (ItemData)MemberwiseClone(); }
    [Serializable] public class SharedData { public string m_name = ""; public int m_maxStackSize = 1; public PieceTable m_buildPieces; }
}

public class PieceTable { public List<GameObject> m_pieces = new(); }
[Serializable] public class EffectList { }
public class CraftingStation : MonoBehaviour { public string m_name = ""; }
public class Smelter : MonoBehaviour { }
public class Ship : MonoBehaviour { public float m_force = 0.5f, m_forceDistance = 1f, m_damping = 0.05f; }
public class ZSFX : MonoBehaviour { public AudioClip[] m_audioClips = Array.Empty<AudioClip>(); }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
/// <summary>
/// Grants access everywhere and ignores every argument, where the game refuses inside a ward the
/// player is not permitted on.
/// </summary>
public static class PrivateArea { public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true; }

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, Furniture }
    [Serializable] public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; public bool m_recover = true; }
    public string m_name = "", m_description = ""; public PieceCategory m_category; public CraftingStation m_craftingStation; public Sprite m_icon;
    public bool m_groundPiece, m_noInWater, m_waterPiece; public EffectList m_placeEffect = new(); public Requirement[] m_resources = Array.Empty<Requirement>();
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood }
    public float m_health = 100f; public bool m_noRoofWear = true, m_noSupportWear = true, m_supports = true; public MaterialType m_materialType;
    public EffectList m_hitEffect = new(), m_destroyedEffect = new();
    public float GetHealth() => GetComponent<ZNetView>().GetZDO().GetFloat("health", m_health);
    /// <summary>
    /// Takes the raw total with no material modifiers or minimum tool tier, unlike the game; a
    /// piece brought to zero or below is destroyed.
    /// </summary>
    public void Damage(HitData hit)
    {
        float health = GetHealth() - hit.GetTotalDamage(); GetComponent<ZNetView>().GetZDO().Set("health", health);
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}

public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit, Impact }
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
    public DamageTypes m_damage; public Vector3 m_point, m_dir; public Collider m_hitCollider; public HitType m_hitType; public short m_toolTier; public float m_pushForce;
    public ZDOID m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    public Character GetAttacker() => ZNetScene.instance.FindInstance(m_attacker)?.GetComponent<Character>();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new(); readonly int m_slots;
    public Inventory(int width, int height) => m_slots = width * height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    /// <summary>Fills stacks of the item, then free slots; returns how many fitted.</summary>
    public int AddItem(GameObject prefab, int amount)
    {
        var data = prefab.GetComponent<ItemDrop>().m_itemData; int left = amount;
        foreach (var stack in m_inventory.Where(i => i.m_shared == data.m_shared))
        { int n = Math.Min(left, data.m_shared.m_maxStackSize - stack.m_stack); stack.m_stack += n; left -= n; }
        while (left > 0 && m_inventory.Count < m_slots)
        { var item = data.Clone(); item.m_stack = Math.Min(left, data.m_shared.m_maxStackSize); item.m_dropPrefab = prefab; m_inventory.Add(item); left -= item.m_stack; }
        return amount - left;
    }
    public void RemoveItem(string name, int amount)
    {
        foreach (var stack in m_inventory.Where(i => i.m_shared.m_name == name).ToArray())
        { int n = Math.Min(amount, stack.m_stack); stack.m_stack -= n; amount -= n; if (stack.m_stack == 0) m_inventory.Remove(stack); }
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container"; public int m_width = 3, m_height = 2; public ZNetView m_rootObjectOverride; public bool m_checkGuardStone;
    public Sprite m_bkg; public EffectList m_openEffects = new(), m_closeEffects = new(); public GameObject m_destroyedLootPrefab;
    Inventory m_inventory; ZNetView m_nview; bool m_inUse;
    void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>(); m_inventory = new Inventory(m_width, m_height);
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen); m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
    }
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse; public void SetInUse(bool inUse) => m_inUse = inUse;
    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Open");
    /// <summary>
    /// m_checkGuardStone is never consulted here, so a ward never stops the opening as it can in
    /// the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    { if (hold || character is not Player player) return false; m_nview.InvokeRPC("RPC_RequestOpen", player.GetPlayerID()); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_RequestOpen(long uid, long playerID) { if (m_nview.IsOwner()) m_nview.InvokeRPC(uid, "RPC_OpenResponse", !m_inUse); }
    void RPC_OpenResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (granted) InventoryGui.Show(this); else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }
}

public class Vagon : MonoBehaviour, Hoverable, Interactable
{
    static List<Vagon> m_instances = new();
    public Container m_container; public Transform m_attachPoint; Character m_attachedTo;
    void Awake() => m_instances.Add(this);
    void OnDestroy() => m_instances.Remove(this);
    public bool IsAttached(Character character) => m_attachedTo && m_attachedTo == character;
    public string GetHoverName() => "Cart";
    public string GetHoverText() => Localization.instance.Localize("Cart\n[<color=yellow><b>$KEY_Use</b></color>] " + (m_attachedTo ? "Detach" : "Attach"));
    public bool Interact(Humanoid user, bool hold, bool alt) { if (hold) return false; m_attachedTo = IsAttached(user) ? null : user; return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
