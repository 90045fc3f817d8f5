// The host's part on typed commands: the stand-in world (land west of x = 20, sea east of x = 30), the plugin loaded as
// BepInEx does, the local player, then one command a line from standard input. See README.md for the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Solrenia.FieldArtillery;
using UnityEngine;

World.Ground = (x, z) => x < 20f ? 2f : x < 30f ? 2f - (x - 20f) * 0.8f : -6f;
// On the shore the ground falls 0.8 for each unit past x = 20. So it meets this water level at x =
// 22.5 (2 - 2.5 × 0.8 = 0) and reaches the sea bed of -6 at x = 30.
World.Water = 0f;
var player = World.Start(Path.Combine(AppContext.BaseDirectory, "Solrenia.FieldArtillery.dll"));
var inventory = player.GetInventory();
// Labels map to objects, and entries are never removed, so a destroyed object keeps its label and
// Find refuses it.
var named = new Dictionary<string, GameObject>();
Say("Land at height 2 west of x = 20, sea at level 0 east of x = 30. You stand at (0, 2, 0).");
for (string line; (line = System.Console.ReadLine()) != null;)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith('#')) continue;
    Say("> " + line.Trim());
    // rest is the whole line after the command word, trimmed only at its ends, so hover and use
    // can take a path such as name/part.
    try { Run(words, line.Trim().Substring(words[0].Length).Trim()); }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or KeyNotFoundException) { Say("can't do that: " + e.Message); }
    foreach (var message in MessageHud.Shown) Say("message: " + message);
    // Cleared after printing, so each message is reported once, under the command that raised it.
    MessageHud.Shown.Clear();
}

void Run(string[] w, string rest)
{
    float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
    Vector3 At(int i) => new(F(i), F(i + 1), F(i + 2));
    GameObject Item(string name) => ObjectDB.instance.GetItemPrefab(name) ?? throw new ArgumentException("no item called " + name);
    string Named(string item) => Item(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
    var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
    switch (w[0])
    {
        case "give": Say($"gave {inventory.AddItem(Item(w[1]), int.Parse(w[2]))} {w[1]}; you have {inventory.CountItems(Named(w[1]))}"); break;
        case "place":
            var piece = hammer.FirstOrDefault(p => p.name == w[1]);
            if (!piece) { Say($"{w[1]} is not among the hammer's pieces: {string.Join(", ", hammer.Select(p => p.name))}"); break; }
            // The null pattern and the second test on placed must both pass, so a refused
            // placement or a destroyed result prints nothing and takes no label.
            if (player.PlacePiece(piece.GetComponent<Piece>(), At(2), Quaternion.identity) is { } placed && placed) Say($"placed {Label(placed, w[1])} at {placed.transform.position}");
            break;
        case "spawn":
            if (!ZNetScene.instance.GetPrefab(w[1])) { Say("no prefab called " + w[1]); break; }
            var spawned = World.Spawn(w[1], At(2)); Say($"spawned {Label(spawned, w[1])} at {spawned.transform.position}"); break;
        case "remove": Say(player.RemovePiece(Find(w[1]).GetComponent<Piece>()) ? "removed " + w[1] : w[1] + " can't be removed now"); break;
        case "goto": player.transform.position = At(1); Say("you stand at " + player.transform.position); break;
        // The first number is yaw and the second is pitch upward. Pitch is negated because a
        // positive x rotation tips the view down, so look 90 30 gives about (0.87, 0.50, 0.00).
        case "look": player.m_lookDir = Quaternion.Euler(-F(2), F(1), 0f) * Vector3.forward; Say("you look along " + player.m_lookDir); break;
        case "hover": Face(rest); Say(player.m_hovering.GetComponentInParent<Hoverable>()?.GetHoverText() ?? "nothing to use there"); break;
        case "use":
            Face(rest); player.Use();
            Say(player.IsAttached() ? "you sit at " + player.GetAttachPoint().name : "you stand at " + player.transform.position);
            if (InventoryGui.Current) Say($"open: {InventoryGui.Current.m_name} holding {Contents(InventoryGui.Current)}");
            break;
        case "put":
            if (!InventoryGui.Current) { Say("nothing is open"); break; }
            // The amount is capped at what the player holds, and only what the container reports
            // as added leaves the inventory. put Coal 5 with 3 held asks for 3, and if only 2 fit,
            // 1 stays with the player.
            int added = InventoryGui.Current.GetInventory().AddItem(Item(w[1]), Math.Min(int.Parse(w[2]), inventory.CountItems(Named(w[1]))));
            inventory.RemoveItem(Named(w[1]), added); Say($"put {added} {w[1]} into {InventoryGui.Current.m_name}; it holds {Contents(InventoryGui.Current)}"); break;
        case "close": InventoryGui.Hide(); Say("closed"); break;
        // Keys stay held across later commands until release, so press followed by wait holds them
        // for the waited time.
        case "press": foreach (var key in w.Skip(1)) ZInput.Press(key); Say("holding " + string.Join(" ", w.Skip(1))); break;
        case "release": foreach (var key in w.Skip(1)) ZInput.Release(key); Say("released " + string.Join(" ", w.Skip(1))); break;
        case "wait": World.Step(F(1)); Say($"time is {Time.time:0.00} s"); break;
        case "status": Status(w[1], Find(w[1])); break;
        default: Say($"unknown command '{w[0]}'; commands: give, place, remove, goto, look, hover, use, put, close, press, release, wait, spawn, status"); break;
    }
}

string Label(GameObject go, string prefab)
{
    // The stem is the text after the last underscore, or the whole name when there is none
    // (LastIndexOf gives -1, so Substring starts at 0). The first free number is appended, so two
    // spawns of a_Cart become Cart1 and Cart2.
    string stem = prefab.Substring(prefab.LastIndexOf('_') + 1), label;
    for (int n = 1; named.ContainsKey(label = stem + n); n++) { }
    named[label] = go; return label;
}

// The test on go treats a destroyed object as missing, even though its entry stays in the table.
GameObject Find(string label) => named.TryGetValue(label, out var go) && go ? go : throw new ArgumentException("nothing called " + label);

void Face(string path)
{
    // Splits at the first slash only, so a/b/c looks up the child path b/c under a. The hover
    // target is set directly, not found by looking.
    var parts = path.Split('/', 2); var go = Find(parts[0]);
    player.m_hovering = parts.Length == 1 ? go : go.transform.Find(parts[1])?.gameObject ?? throw new ArgumentException($"{parts[0]} has no part {parts[1]}");
}

string Contents(Container container)
{
    var items = container.GetInventory().GetAllItems();
    return items.Count == 0 ? "nothing" : string.Join(", ", items.Select(i => $"{i.m_stack} {i.m_dropPrefab.name}"));
}

void Status(string label, GameObject go)
{
    var t = go.transform; var zdo = go.GetComponent<ZNetView>().GetZDO(); var body = go.GetComponent<Rigidbody>();
    Say($"{label}: position {t.position}, velocity {(body ? body.linearVelocity : Vector3.zero)}, heading {t.eulerAngles.y:0} deg");
    string Seat(ZDOID rider) => rider.IsNone() ? "free" : rider == player.GetZDOID() ? "you" : rider.ToString();
    if (go.GetComponent<Gyrocopter>() is { } craft && craft)
        Say($"  landed {craft.IsLanded}, burning {craft.IsBurning}, seats: {Seat(craft.Rider(0))}{(craft.Marine ? "" : " / " + Seat(craft.Rider(1)))}, "
            + $"hopper holds {Contents(go.GetComponentInChildren<Container>())}, fuel {zdo.GetFloat("fuel"):0.0} s");
    if (go.GetComponent<Gun>() is { } gun && gun)
        Say($"  gun user {(gun.User == 0L ? "none" : gun.User.ToString())}, rounds {zdo.GetInt("rounds")}, aim yaw {Mathf.DeltaAngle(0f, gun.m_swivel.localEulerAngles.y):0} "
            + $"pitch {-Mathf.DeltaAngle(0f, t.Find("barrel").localEulerAngles.x):0} deg");
    if (go.GetComponent<WearNTear>() is { } wear && wear) Say($"  health {wear.GetHealth():0}");
    if (go.GetComponent<Character>() is { } character && character) Say($"  health {character.GetHealth():0}");
}

static void Say(string text) => System.Console.WriteLine(text);
