using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal static class GyrocopterArt
    {
        internal static void Build(ObjectDB db, Transform root, IModHost host, Container tank, Gyrocopter gyrocopter, out Transform propeller, out Transform rotor)
        { propeller = WagonModel.Child(root, "Propeller", Vector3.zero); rotor = WagonModel.Child(root, "Rotor", Vector3.zero); }
    }

    internal sealed class WagonModel
    {
        internal static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name) { layer = parent.gameObject.layer }.transform;
            child.SetParent(parent, false); child.localPosition = localPosition; return child;
        }
        internal WagonModel(ObjectDB db, Transform parent) { }
        internal void Box(string surface, float x, float y, float z, float w, float h, float d, Vector3 euler = default) { }
        internal void Cylinder(string surface, float x, float y, float z, float radius, float height, Vector3 euler = default) { }
        internal void Beam(string surface, Vector3 from, Vector3 to, float width, float height) { }
        internal void Commit() { }
    }

    internal static class SurtlingFurnace
    {
        internal static void Fit(Transform root, Vector3 position, float scale, Container hopper, Gyrocopter craft, bool chimney, ObjectDB db) { }
    }
}
