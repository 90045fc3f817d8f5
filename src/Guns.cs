using System;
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

    internal static class Guns
    {
        internal static void Register(IModHost host, MountedGun gun) { }
    }

    internal sealed class GunBuilder
    {
        public Transform Root, Swivel, Barrel, Muzzle, Seat; public IModHost Host;
        internal Transform Point(Transform parent, string name, Vector3 position) => null;
        internal Transform Part(Transform parent, string mesh, Vector3 position, Quaternion rotation) => null;
        internal void Solid(Transform parent, Vector3 center, Vector3 size, Quaternion rotation) { }
        internal void GripsAt(Transform parent, Vector3 position, Vector3 size) { }
        internal void SlotAt(Transform parent, Vector3 position, Vector3 size) { }
    }

    internal sealed class CarriageLoading : MonoBehaviour { }
}
