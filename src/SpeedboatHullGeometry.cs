using System;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    /// <summary>The speedboat's hull in hull coordinates (x ±0.72, y −0.24 to 0.85, z −2.2 to 2.5), scaled onto the root.</summary>
    internal static class SpeedboatHullGeometry
    {
        internal static readonly Vector3 Scale = new(1.1f, 1f, 1.25f);
        /// <summary>
        /// From bow to stern: Item1 z, Item2 half-width and Item3 height at the gunwale, Item4 half-width at the lower chine,
        /// Item5 the keel's height; the bottom is flat between the chines.
        /// </summary>
        internal static readonly (float, float, float, float, float)[] Sections =
        {
            (2.5f, 0.02f, 0.85f, 0.01f, 0.45f), (1.9f, 0.46f, 0.85f, 0.22f, 0.02f), (1.1f, 0.66f, 0.85f, 0.44f, -0.18f),
            (0f, 0.72f, 0.84f, 0.55f, -0.24f), (-1.2f, 0.71f, 0.84f, 0.55f, -0.24f), (-2.2f, 0.68f, 0.82f, 0.5f, -0.16f)
        };
        internal static Vector3 Position(float x, float y, float z) => Vector3.Scale(new Vector3(x, y, z), Scale);
        /// <summary>Sides and bottom as quads between neighbouring sections, bow and transom as triangles; all wound outward.</summary>
        internal static void Build(Action<string, Vector3, Vector3, Vector3, Vector3> quad, Action<Vector3, Vector3, Vector3> triangle)
        {
            static Vector3 Top((float, float, float, float, float) s, float side) => new(side * s.Item2, s.Item3, s.Item1);
            static Vector3 Chine((float, float, float, float, float) s, float side) => new(side * s.Item4, s.Item5, s.Item1);
            for (int i = 0; i + 1 < Sections.Length; i++)
            {
                var (bow, stern) = (Sections[i], Sections[i + 1]);
                quad("wood", Top(bow, -1f), Top(stern, -1f), Chine(stern, -1f), Chine(bow, -1f));
                quad("wood", Top(stern, 1f), Top(bow, 1f), Chine(bow, 1f), Chine(stern, 1f));
                quad("rawwood", Chine(bow, 1f), Chine(bow, -1f), Chine(stern, -1f), Chine(stern, 1f));
            }
            // f is 1 at the transom (facing aft) and −1 at the bow (facing forward).
            foreach (var (s, f) in new[] { (Sections[^1], 1f), (Sections[0], -1f) })
            { triangle(Top(s, -f), Top(s, f), Chine(s, f)); triangle(Top(s, -f), Chine(s, f), Chine(s, -f)); }
        }
    }
}
