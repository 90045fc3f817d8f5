using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    /// <summary>A gun piece: what Guns.Register builds its prefab from.</summary>
    internal sealed class MountedGun
    {
        public string Prefab, Keys, Name, Description, Station, Feed; public Sprite Icon; public Piece.PieceCategory Category;
        public Func<string> Cost; public float Health; public Func<string, string> Tints; public GameObject Carriage;
        public Action<GunBuilder> Build; public Action<GameObject, GameObject> ConfigurePrefab; public Action<ObjectDB, Gun> BuildArt;
        public TraverseSpec Traverse; public FireSpec Fire; public HitData.DamageTypes Round; public GunSounds Sounds;
    }

    /// <summary>Aim limits in degrees (up, down, to each side) and the traverse speed in degrees per second.</summary>
    [Serializable] internal struct TraverseSpec { public float Up, Down, Side, Speed; }
    /// <summary>Muzzle speed in metres per second and the seconds between shots.</summary>
    [Serializable] internal struct FireSpec { public float Speed, Interval; }
    /// <summary>Game effect names played when a round is fired and when one is loaded.</summary>
    [Serializable] internal struct GunSounds { public string Fire, Load; }

    /// <summary>
    /// Builds each registered gun's prefab once and adds it to the hammer's build list and to the scene, after
    /// ObjectDB.Awake, ObjectDB.CopyOtherDB and ZNetScene.Awake, in whichever order the two databases become ready.
    /// </summary>
    internal static class Guns
    {
        static readonly List<MountedGun> specs = new(); static readonly Dictionary<string, GameObject> prefabs = new();
        static IModHost host; static Harmony harmony; static GameObject holder;

        internal static void Register(IModHost modHost, MountedGun gun)
        {
            host = modHost; specs.Add(gun);
            if (harmony != null) return;
            harmony = new Harmony(Plugin.Id + ".guns");
            foreach (var target in new[] { AccessTools.Method(typeof(ObjectDB), "Awake"), AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB)), AccessTools.Method(typeof(ZNetScene), "Awake") })
                harmony.Patch(target, null, new HarmonyMethod(typeof(Guns), nameof(Ready)) { priority = Priority.Last });
        }

        static void Ready()
        {
            var db = ObjectDB.instance; var scene = ZNetScene.instance;
            var pieces = db ? db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces?.m_pieces : null;
            // Until both the scene and the hammer piece table exist; one of the later patched calls retries.
            if (!scene || pieces == null) return;
            foreach (var spec in specs)
            {
                if ((!prefabs.TryGetValue(spec.Prefab, out var prefab) || !prefab) && (prefab = Build(db, scene, pieces, spec)) == null) continue;
                prefabs[spec.Prefab] = prefab;
                if (!pieces.Contains(prefab)) pieces.Add(prefab);
                if (scene.GetPrefab(prefab.name) != prefab) host.AddPrefabs(scene, prefab);
            }
        }

        /// <summary>Nothing is built until the station and every cost item resolve.</summary>
        static GameObject Build(ObjectDB db, ZNetScene scene, List<GameObject> pieces, MountedGun spec)
        {
            var station = pieces.Find(piece => piece.name == spec.Station)?.GetComponent<CraftingStation>();
            // "Item:amount" pairs separated by commas.
            var cost = spec.Cost().Split(',').Select(entry => entry.Split(':'))
                .Select(pair => new Piece.Requirement { m_resItem = db.GetItemPrefab(pair[0].Trim())?.GetComponent<ItemDrop>(), m_amount = int.Parse(pair[1]), m_recover = true }).ToArray();
            if (!station || cost.Any(requirement => !requirement.m_resItem)) return null;
            if (!holder) { holder = new GameObject("Gunnr gun prefabs"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); }
            var root = WagonModel.Child(holder.transform, spec.Prefab, Vector3.zero).gameObject;
            root.layer = LayerMask.NameToLayer("piece");
            root.AddComponent<ZNetView>().m_persistent = true;
            root.AddComponent<Rigidbody>().isKinematic = true;
            var piece = root.AddComponent<Piece>(); piece.m_name = spec.Name; piece.m_description = spec.Description; piece.m_category = spec.Category;
            piece.m_craftingStation = station; piece.m_icon = Files.PrefabIcon(host, spec.Prefab, spec.Icon); piece.m_resources = cost;
            root.AddComponent<WearNTear>().m_health = spec.Health;
            var gun = root.AddComponent<Gun>();
            var builder = new GunBuilder(db, host, root.transform, spec.Tints);
            spec.Build(builder); gun.Configure(spec, builder);
            spec.ConfigurePrefab(scene.GetPrefab("Cart"), root);
            spec.BuildArt(db, gun);
            return root;
        }
    }

    /// <summary>What a gun's Build lays out on the prefab root: named points, model parts, solid boxes, and the trigger
    /// boxes the player faces to man the gun (grips) and to load it (slot).</summary>
    internal sealed class GunBuilder
    {
        readonly ObjectDB db; readonly Func<string, string> tints;
        public readonly IModHost Host; public readonly Transform Root; public Transform Swivel, Barrel, Muzzle, Seat, Grips, Slot;
        internal GunBuilder(ObjectDB db, IModHost host, Transform root, Func<string, string> tints) { this.db = db; Host = host; Root = root; this.tints = tints; }
        internal Transform Point(Transform parent, string name, Vector3 position) => WagonModel.Child(parent, name, position);
        internal Transform Part(Transform parent, string mesh, Vector3 position, Quaternion rotation)
        {
            var part = ItemModel.BuildModel(db, Host, parent, mesh, false, tints).transform;
            part.localPosition = position; part.localRotation = rotation; return part;
        }
        internal void Solid(Transform parent, Vector3 center, Vector3 size, Quaternion rotation)
        { var box = Point(parent, "Solid", center); box.localRotation = rotation; box.gameObject.AddComponent<BoxCollider>().size = size; }
        internal void GripsAt(Transform parent, Vector3 position, Vector3 size) => Grips = Trigger(parent, "Grips", position, size);
        internal void SlotAt(Transform parent, Vector3 position, Vector3 size) => Slot = Trigger(parent, "Slot", position, size);
        Transform Trigger(Transform parent, string name, Vector3 position, Vector3 size)
        { var area = Point(parent, name, position); var box = area.gameObject.AddComponent<BoxCollider>(); box.isTrigger = true; box.size = size; area.gameObject.AddComponent<GunTrigger>(); return area; }
    }

    /// <summary>A Hoverable on the grips and the slot, as the seats and hopper have theirs, so the game reports the trigger itself as
    /// the player's hover object rather than the body it belongs to, and the Gun above it can tell the two apart.</summary>
    internal sealed class GunTrigger : MonoBehaviour, Hoverable
    { public string GetHoverText() => GetComponentInParent<Gun>().GetHoverText(); public string GetHoverName() => GetComponentInParent<Gun>().GetHoverName(); }

    /// <summary>Keeps the vehicle's body kinematic while this peer doesn't own it or its zone isn't loaded, so only the
    /// owner's physics moves it.</summary>
    internal sealed class CarriageLoading : MonoBehaviour
    {
        ZNetView view; Rigidbody body;
        void Awake() { view = GetComponent<ZNetView>(); body = GetComponent<Rigidbody>(); FixedUpdate(); }
        void FixedUpdate() => body.isKinematic = !view.IsValid() || !view.IsOwner() || !ZoneSystem.instance.IsZoneLoaded(transform.position);
    }
}
