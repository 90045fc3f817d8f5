using System.Collections.Generic;
using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>What the mod needs from where it runs: a log, its asset files and the scene's prefab list.</summary>
internal interface IModHost
{
    BepInEx.Logging.ManualLogSource Log { get; }
    byte[] ReadAsset(string path);
    bool HasAsset(string path);
    void AddPrefabs(ZNetScene scene, IEnumerable<GameObject> prefabs);
    void AddPrefabs(ZNetScene scene, params GameObject[] prefabs) => AddPrefabs(scene, (IEnumerable<GameObject>)prefabs);
}
