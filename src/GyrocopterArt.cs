/*
 * Builds a craft's placeholder look from boxes, cylinders and beams. Each WagonModel collects
 * triangles per surface key, and its Commit turns them into one mesh child per surface under its
 * parent. Build lays out the frame in root-local coordinates, lines the hatch up with the hopper,
 * fits the furnace beneath it, and returns the propeller and rotor hubs so they can be spun. Each
 * frame, SurtlingFurnace shows or hides its fire and coal parts from the craft and hopper it was
 * fitted with.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal static class GyrocopterArt
    {
        /// <summary>Placeholder shapes: frame, skids, two seats, the kiln hopper at the hatch, the firebox, rear propeller and top
        /// rotor. The propeller and rotor are children of their own, so they can spin.</summary>
        internal static void Build(ObjectDB db, Transform root, IModHost host, Container tank, Gyrocopter gyrocopter, out Transform propeller, out Transform rotor)
        {
            var frame = new WagonModel(db, WagonModel.Child(root, "Gyrocopter frame", Vector3.zero));
            frame.Box("finewood", 0f, 0.4f, -0.12f, 1f, 0.12f, 2.6f);
            for (int side = -1; side <= 1; side += 2) frame.Box("iron", side * 0.55f, 0.1f, 0f, 0.12f, 0.1f, 2.34f);
            // Each seat is a cushion with a backrest 0.25 behind it, at z 0.76 and at z -0.24.
            foreach (var z in new[] { 0.76f, -0.24f }) { frame.Box("leather", 0f, 0.52f, z, 0.5f, 0.1f, 0.45f); frame.Box("rawwood", 0f, 0.8f, z - 0.25f, 0.5f, 0.5f, 0.06f); }
            frame.Box("bronze", 0f, 0.6f, 1.25f, 0.8f, 0.3f, 0.2f);
            frame.Box("iron", 0f, 1.25f, 0.25f, 0.1f, 1.6f, 0.1f);
            frame.Beam("iron", new Vector3(0f, 0.45f, -1.3f), new Vector3(0f, 0.85f, -1.55f), 0.1f, 0.1f);
            // The tank's local position is used as a root-local one, which holds when the tank is
            // a direct child of root.
            var hatch = tank.transform.localPosition;
            frame.Box("finewood", hatch.x, hatch.y - 0.05f, hatch.z, 0.4f, 0.45f, 0.55f); frame.Box("bronze", hatch.x, hatch.y + 0.2f, hatch.z, 0.44f, 0.05f, 0.59f);
            frame.Commit();
            // The furnace sits below the hatch at the same z, at 0.8 scale, with its chimney.
            SurtlingFurnace.Fit(root, new Vector3(0f, 0.62f, hatch.z), 0.8f, tank, gyrocopter, true, db);
            Transform Spinner(string name, Vector3 at, float tilt, float span)
            {
                // Shapes are built around the hub's origin, so turning the hub spins them in
                // place. A tilt of 90 about x turns the hub's y axis to +z, so the propeller
                // stands upright facing fore and aft while the rotor lies flat.
                var hub = WagonModel.Child(root, name, at); var shape = new WagonModel(db, hub); var euler = new Vector3(tilt, 0f, 0f);
                shape.Cylinder("bronze", 0f, 0f, 0f, 0.09f, 0.12f, euler); shape.Box("wood", 0f, 0f, 0f, span, 0.03f, 0.16f, euler); shape.Commit(); return hub;
            }
            propeller = Spinner("Propeller", new Vector3(0f, 0.85f, -1.6f), 90f, 1.3f); rotor = Spinner("Rotor", new Vector3(0f, 2.08f, 0.25f), 0f, 4.4f);
        }
    }

    /// <summary>Collects placeholder shapes per surface key and commits them as one mesh per surface.</summary>
    internal sealed class WagonModel
    {
        /// <summary>
        /// Each surface holds a plain triangle list: every three points form one triangle, with one
        /// UV per point.
        /// </summary>
        readonly ObjectDB db; readonly Transform parent; readonly Dictionary<string, (List<Vector3> points, List<Vector2> uv)> surfaces = new();
        internal static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name) { layer = parent.gameObject.layer }.transform;
            child.SetParent(parent, false); child.localPosition = localPosition; return child;
        }
        internal WagonModel(ObjectDB db, Transform parent) { this.db = db; this.parent = parent; }
        void Tri(string surface, Vector3 a, Vector3 b, Vector3 c, Vector2 uvA, Vector2 uvB, Vector2 uvC)
        {
            if (!surfaces.TryGetValue(surface, out var s)) surfaces.Add(surface, s = (new(), new()));
            s.points.Add(a); s.points.Add(b); s.points.Add(c); s.uv.Add(uvA); s.uv.Add(uvB); s.uv.Add(uvC);
        }
        void Quad(string surface, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        { Tri(surface, a, b, c, Vector2.zero, Vector2.right, Vector2.one); Tri(surface, a, c, d, Vector2.zero, Vector2.one, Vector2.up); }
        static Vector3 Axis(int i) => i % 3 == 0 ? Vector3.right : i % 3 == 1 ? Vector3.up : Vector3.forward;
        internal void Box(string surface, float x, float y, float z, float w, float h, float d, Vector3 euler = default)
            => Box(surface, new Vector3(x, y, z), new Vector3(w, h, d) * 0.5f, Quaternion.Euler(euler));
        void Box(string surface, Vector3 center, Vector3 half, Quaternion rotation)
        {
            // Face i faces ±axis i % 3 with u × v along it, so every face is wound outward.
            for (int i = 0; i < 6; i++)
            {
                Vector3 n = Axis(i), u = Axis(i + 1), v = Axis(i + 2);
                // Faces 3 to 5 flip the normal and swap u and v to keep the winding. Face 0 has n
                // = x, u = y, v = z, and face 3 has n = -x, u = z, v = y.
                if (i >= 3) (n, u, v) = (-n, v, u);
                n = center + rotation * Vector3.Scale(n, half); u = rotation * Vector3.Scale(u, half); v = rotation * Vector3.Scale(v, half);
                Quad(surface, n - u - v, n + u - v, n + u + v, n - u + v);
            }
        }
        internal void Cylinder(string surface, float x, float y, float z, float radius, float height, Vector3 euler = default)
        {
            // Twelve sides around the local y axis.
            var center = new Vector3(x, y, z); var rotation = Quaternion.Euler(euler); var up = rotation * Vector3.up * (height * 0.5f);
            // 0.5236 is 30 degrees in radians, so k = 12 comes back round to k = 0 and closes the
            // ring.
            Vector3 Rim(int k) => center + rotation * new Vector3(Mathf.Cos(k * 0.5236f), 0f, Mathf.Sin(k * 0.5236f)) * radius;
            for (int k = 0; k < 12; k++)
            {
                Vector3 a = Rim(k), b = Rim(k + 1);
                Quad(surface, a - up, a + up, b + up, b - up);
                // The top fan runs b then a, and the bottom one runs a then b, so both caps face
                // outward.
                Tri(surface, center + up, b + up, a + up, Vector2.one * 0.5f, Vector2.right, Vector2.up);
                Tri(surface, center - up, a - up, b - up, Vector2.one * 0.5f, Vector2.right, Vector2.up);
            }
        }
        internal void Beam(string surface, Vector3 from, Vector3 to, float width, float height)
            => Box(surface, (from + to) * 0.5f, new Vector3(width, height, Vector3.Distance(from, to)) * 0.5f, Quaternion.LookRotation(to - from));
        /// <summary>One MeshFilter and MeshRenderer child per surface, its UVs mapped into the native surface's rect.</summary>
        internal void Commit()
        {
            foreach (var (key, (points, uv)) in surfaces)
            {
                var (material, rect) = ItemModel.NativeSurface(db, key);
                var mesh = new Mesh { name = parent.name + " " + key };
                // Unit UVs are scaled into the rect, so (0, 0) lands on rect.min and (1, 1) on
                // rect.max.
                mesh.SetVertices(points); mesh.SetUVs(0, uv.ConvertAll(p => rect.min + Vector2.Scale(p, rect.size)));
                // The indices are just 0 to n-1 because the points share no vertices. Normals are
                // computed only once the triangles exist.
                mesh.SetTriangles(Enumerable.Range(0, points.Count).ToArray(), 0); mesh.RecalculateNormals();
                var shape = Child(parent, mesh.name, Vector3.zero).gameObject;
                shape.AddComponent<MeshFilter>().sharedMesh = mesh; shape.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            // Cleared so that a later Commit on the same model makes only the newly added shapes.
            surfaces.Clear();
        }
    }

    /// <summary>The Surtling firebox: its fire shows while the craft burns, its coal while the hopper holds Coal.</summary>
    internal sealed class SurtlingFurnace : MonoBehaviour
    {
        [SerializeField] Container hopper; [SerializeField] Gyrocopter craft; [SerializeField] GameObject fire, coal;
        internal static void Fit(Transform root, Vector3 position, float scale, Container hopper, Gyrocopter craft, bool chimney, ObjectDB db)
        {
            // Everything under box scales with it, so the shell and the parts are sized in
            // unscaled furnace units.
            var box = WagonModel.Child(root, "Surtling furnace", position); box.localScale = Vector3.one * scale;
            var shell = new WagonModel(db, box);
            shell.Box("dark", 0f, 0f, 0f, 0.5f, 0.4f, 0.45f); shell.Box("bronze", 0f, 0.22f, 0f, 0.54f, 0.05f, 0.49f);
            // chimney: a smoke stack on top.
            if (chimney) shell.Cylinder("dark", 0f, 0.55f, -0.1f, 0.07f, 0.6f);
            shell.Commit();
            var furnace = box.gameObject.AddComponent<SurtlingFurnace>(); furnace.hopper = hopper; furnace.craft = craft;
            // Both panels sit at z 0.23, on the shell's +z face at 0.225. The fire panel is the
            // taller one, above the coal.
            furnace.fire = Part(db, box, "Fire", "ember", 0.02f, 0.2f); furnace.coal = Part(db, box, "Coal", "dark", -0.13f, 0.08f);
        }
        static GameObject Part(ObjectDB db, Transform box, string name, string surface, float y, float height)
        {
            var part = WagonModel.Child(box, name, new Vector3(0f, y, 0.23f)); var shape = new WagonModel(db, part);
            shape.Box(surface, 0f, 0f, 0f, 0.3f, height, 0.02f); shape.Commit(); part.gameObject.SetActive(false); return part.gameObject;
        }
        /// <summary>
        /// A missing or destroyed craft or hopper hides the matching part.
        /// </summary>
        void Update() { fire.SetActive(craft && craft.IsBurning); coal.SetActive(hopper && hopper.GetInventory().CountItems(Gyrocopter.ItemName("Coal")) > 0); }
    }
}
