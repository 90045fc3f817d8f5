using System;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal static class SpeedboatHullGeometry
    {
        internal static readonly Vector3 Scale = Vector3.one;
        internal static readonly (float, float, float, float, float)[] Sections = { };
        internal static Vector3 Position(float x, float y, float z) => Vector3.Scale(new Vector3(x, y, z), Scale);
        internal static void Build(Action<string, Vector3, Vector3, Vector3, Vector3> quad, Action<Vector3, Vector3, Vector3> triangle) { }
    }
}
