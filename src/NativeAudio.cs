/*
 * Finds a prefab by name in the live ZNetScene and borrows its sounds, preferring the non-null
 * clips of a ZSFX and otherwise taking the clip of one AudioSource. Cue plays a random one of them
 * at a world point. A missing scene, prefab or clip gives an empty array and silence.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Solrenia.FieldArtillery;

internal static class NativeAudio
{
    internal static AudioClip[] GameAudio(string name)
    {
        ZNetScene scene = ZNetScene.instance;
        GameObject prefab = scene == null ? null : scene.GetPrefab(name);
        if (prefab == null)
            return Array.Empty<AudioClip>();
        AudioClip[] clips = prefab
            .GetComponentInChildren<ZSFX>(true)
            ?.m_audioClips?.Where(clip => clip != null)
            .ToArray();
        if (clips != null && clips.Length > 0)
            return clips;
        AudioSource source = prefab.GetComponentInChildren<AudioSource>(true);
        return source != null && source.clip != null ? new[] { source.clip } : Array.Empty<AudioClip>();
    }

    internal static void Cue(string effect, Vector3 at, float volume)
    {
        AudioClip[] clips = GameAudio(effect);
        if (clips.Length > 0)
            AudioSource.PlayClipAtPoint(clips[UnityEngine.Random.Range(0, clips.Length)], at, volume);
    }
}
