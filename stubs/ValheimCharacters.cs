// Stand-in for Valheim's characters and the local player (attach, doodad control, messages, inventory, use, placing and
// removing pieces with the hammer), its input (ZInput, held buttons that the host sets) and the menus and chat that can
// hold the input.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    /// <summary>What the local player was shown, for the host to print.</summary>
    public static readonly List<string> Shown = new();
}

public class Localization
{
    public static Localization instance = new();
    public string Localize(string text) => Regex.Replace(text, @"\$KEY_(\w+)", "$1");
}

public static class ZInput
{
    static readonly HashSet<string> held = new();
    public static Vector2 leftStick;
    public static bool GetButton(string name) => held.Contains(name);
    public static Vector2 GetJoyLeftStick() => leftStick;
    public static void Press(string name) => held.Add(name);
    public static void Release(string name) => held.Remove(name);
    public static void ReleaseAll() { held.Clear(); leftStick = default; }
}

public static class Hud { public static bool radial; public static bool InRadial() => radial; }
public static class Menu { public static bool visible; public static bool IsVisible() => visible; }
public static class Console { public static bool visible; public static bool IsVisible() => visible; }
public static class TextInput { public static bool visible; public static bool IsVisible() => visible; }
public class Chat { public static Chat instance; public bool focused; public bool HasFocus() => focused; }

public static class InventoryGui
{
    public static Container Current { get; private set; }
    public static bool IsVisible() => Current;
    public static void Show(Container container) { Hide(); Current = container; container.SetInUse(true); }
    public static void Hide() { if (Current) Current.SetInUse(false); Current = null; }
}

/// <summary>
/// Here any two characters of different factions are enemies and two of one faction never are; the
/// game weighs more, such as tamed creatures.
/// </summary>
public class BaseAI : MonoBehaviour { public static bool IsEnemy(Character a, Character b) => a.m_faction != b.m_faction; }

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, ForestMonsters }
    public string m_name = ""; public Faction m_faction; public float m_health = 100f;
    public HitData m_lastHit;
    public ZDOID GetZDOID() => GetComponent<ZNetView>().GetZDO().m_uid;
    public float GetHealth() => GetComponent<ZNetView>().GetZDO().GetFloat("health", m_health);
    public bool IsDead() => GetHealth() <= 0f;
    public virtual bool IsTeleporting() => false;
    public virtual void Message(MessageHud.MessageType type, string msg) { }
    /// <summary>
    /// Subtracts the raw total straight from the stored health, with none of the resistances or
    /// blocking that the game applies.
    /// </summary>
    public void Damage(HitData hit) { GetComponent<ZNetView>().GetZDO().Set("health", GetHealth() - hit.GetTotalDamage()); m_lastHit = hit; }
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new(8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public GameObject m_hovering; public Vector3 m_lookDir = Vector3.forward; public bool m_teleporting; public long m_playerID = 7L;
    bool m_attached; Transform m_attachPoint; Vector3 m_detachOffset; IDoodadController m_doodadController;
    public long GetPlayerID() => m_playerID;
    public GameObject GetHoverObject() => m_hovering;
    public override bool IsTeleporting() => m_teleporting;
    /// <summary>
    /// Always false here whatever is carried, unlike the game, where carrying past the weight limit
    /// makes the player encumbered.
    /// </summary>
    public bool IsEncumbered() => false;
    public bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attachPoint;
    public override void Message(MessageHud.MessageType type, string msg) { if (this == m_localPlayer) MessageHud.Shown.Add(msg); }
    public IDoodadController GetDoodadController() => m_doodadController;
    public void StartDoodadControl(IDoodadController controller) => m_doodadController = controller;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopDoodadControl() { var controller = m_doodadController; m_doodadController = null; if (controller != null && controller.IsValid()) controller.OnUseStop(this); }
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset)
    { m_attached = true; m_attachPoint = attachPoint; m_detachOffset = detachOffset; transform.position = attachPoint.position; transform.rotation = attachPoint.rotation; }
    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false; m_attachPoint = null;
    }
    /// <summary>
    /// Passes only movement, look direction, run, auto-run and block hold to a valid doodad
    /// controller; attack, jump, crouch and dodge are dropped and the character itself never moves,
    /// unlike the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    { if (m_doodadController != null && m_doodadController.IsValid()) m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Interact(GameObject go, bool hold, bool alt) { if (go && go.GetComponentInParent<Interactable>() is { } target) target.Interact(this, hold, alt); }
    /// <summary>
    /// Always yes here, so RemovePiece never refuses on this check; in the game it can deny
    /// removal, for instance inside a ward the player may not use.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool CheckCanRemovePiece(Piece piece) => true;

    void FixedUpdate()
    {
        if (this != m_localPlayer) return;
        static float Key(string name) => ZInput.GetButton(name) ? 1f : 0f;
        bool attack = ZInput.GetButton("Attack");
        SetControls(new Vector3(Key("Right") - Key("Left"), 0f, Key("Forward") - Key("Backward")), attack, attack, false, false, false, false,
            ZInput.GetButton("Jump"), ZInput.GetButton("Crouch"), ZInput.GetButton("Run"), false, false);
    }
    void LateUpdate() { if (m_attached && m_attachPoint) { transform.position = m_attachPoint.position; transform.rotation = m_attachPoint.rotation; } }

    /// <summary>The Use key on what the player faces (m_hovering).</summary>
    public void Use(bool hold = false) => Interact(m_hovering, hold, false);

    /// <summary>As the hammer does: the piece must be in the hammer's list and its resources are taken.</summary>
    public GameObject PlacePiece(Piece piece, Vector3 position, Quaternion rotation)
    {
        var pieces = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
        if (!pieces.Contains(piece.gameObject)) { Message(MessageHud.MessageType.Center, "Not a hammer piece."); return null; }
        if (piece.m_resources.Any(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount))
        { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return null; }
        foreach (var r in piece.m_resources) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        return Instantiate(piece.gameObject, position, rotation);
    }

    /// <summary>As the hammer does: refused when CheckCanRemovePiece says no; recoverable resources come back.</summary>
    public bool RemovePiece(Piece piece)
    {
        if (!CheckCanRemovePiece(piece)) return false;
        foreach (var r in piece.m_resources.Where(r => r.m_recover)) m_inventory.AddItem(r.m_resItem.gameObject, r.m_amount);
        ZNetScene.instance.Destroy(piece.gameObject); return true;
    }
}
