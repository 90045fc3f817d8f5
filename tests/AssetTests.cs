/*
 * Checks the mod's asset loading from both sides. The first test loads the shipped mesh, icon and
 * sound through a FolderHost. It checks their contents and that a second request returns the same
 * cached object. It then starts the game and checks that the speedboat prefab carries the gun and
 * bolt with remapped texture coordinates and swapped materials. The second test writes broken
 * files into a fresh temporary folder and expects each loader to throw InvalidDataException. It
 * then overwrites each file under the same name with a good one and expects it to load, which
 * would fail if the failed attempt had been cached.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using Solrenia.FieldArtillery;
using UnityEngine;
using Xunit;

public class AssetTests
{
    /// <summary>
    /// The assets folder next to the test binaries; the second test also copies good files from it
    /// over its broken ones.
    /// </summary>
    static readonly string Shipped = Path.Combine(AppContext.BaseDirectory, "assets");

    [Fact]
    public void ShippedAssetsLoadAndCache()
    {
        var host = new FolderHost(new ManualLogSource("test"), Shipped);
        var model = Files.Mesh(host, "polybolos");
        Assert.Equal(new[] { "worked_ash", "aged_bronze", "iron" }, model.slots);
        // Slot indices are local to the slot: the second box's triangles start after the first box's 24 vertices.
        Assert.Equal(24, model.mesh.GetTriangles(1).Min());
        Assert.Same(model, Files.Mesh(host, "polybolos"));
        Assert.Equal(64, Files.Icon(host, "polybolos").texture.width);
        var clip = Files.Sound(host, "surtling-engine");
        Assert.Equal((1, 22050, 5512), (clip.channels, clip.frequency, clip.samples));
        Assert.Null(Files.Sound(host, ""));

        Game.Start();
        var boat = ZNetScene.instance.GetPrefab(SurtlingSpeedboat.Prefab).transform;
        // The gun's bronze slot is remapped into the native bronze texture's region.
        var part = boat.GetComponentsInChildren<MeshFilter>(true).First(f => f.name == "Field Artillery polybolos").sharedMesh;
        // Submesh 1 is the second slot, aged_bronze; every vertex its triangles use must have u
        // between 0.2 and 0.39.
        Assert.All(part.GetTriangles(1).Select(i => part.uv[i]), uv => Assert.InRange(uv.x, 0.2f, 0.39f));
        // The bolt's wood takes the wood grain and is made matte; its flint keeps the grit.
        var bolt = boat.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == "Field Artillery poly-bolt").sharedMaterials;
        Assert.Equal(("wood-grain", 0f, 0.14f), (bolt[0].mainTexture.name, bolt[0].GetFloat("_Metallic"), bolt[0].GetFloat("_Glossiness")));
        Assert.Equal("surface-grit", bolt[1].mainTexture.name);
    }

    /// <summary>
    /// Builds a minimal WAV: a 16-byte fmt chunk (given format, one channel, 8000 Hz, 16000 bytes
    /// per second, block align 2, given bit depth) and, only if asked, a data chunk of 4 zero
    /// bytes; the RIFF size field is left 0.
    /// </summary>
    static byte[] Wav(short format, short bits, bool data)
    {
        var stream = new MemoryStream(); var w = new BinaryWriter(stream);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(0); w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
        w.Write(format); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write(bits);
        if (data) { w.Write(Encoding.ASCII.GetBytes("data")); w.Write(4); w.Write(0); }
        return stream.ToArray();
    }

    [Fact]
    public void BadFilesAreRefusedAndNothingIsCached()
    {
        var dir = Directory.CreateTempSubdirectory("assets").FullName;
        foreach (var folder in new[] { "meshes", "icons", "sounds" }) Directory.CreateDirectory(Path.Combine(dir, folder));
        var host = new FolderHost(new ManualLogSource("test"), dir);
        void Put(string path, byte[] bytes) => File.WriteAllBytes(Path.Combine(dir, path), bytes);

        // A bare header with no content must throw; loading the same name again after a shipped
        // mesh is copied over it must succeed with that mesh's two slots.
        Put("meshes/bad.bfm", Encoding.ASCII.GetBytes("BFM4\0\0\0\0"));
        Assert.Throws<InvalidDataException>(() => Files.Mesh(host, "bad"));
        Put("meshes/bad.bfm", File.ReadAllBytes(Path.Combine(Shipped, "meshes/poly-bolt.bfm")));
        Assert.Equal(2, Files.Mesh(host, "bad").slots.Length);

        Put("icons/bad.png", Encoding.ASCII.GetBytes("GIF89a not a png at all"));
        Assert.Throws<InvalidDataException>(() => Files.Icon(host, "bad"));
        Assert.Null(Files.PrefabIcon(host, "missing"));
        Put("icons/bad.png", File.ReadAllBytes(Path.Combine(Shipped, "icons/polybolos.png")));
        // Once a valid file replaces the broken one, PrefabIcon hands back the very sprite that
        // Icon now caches.
        Assert.Same(Files.Icon(host, "bad"), Files.PrefabIcon(host, "bad"));

        // Refused in turn: a RIFF file of another form type, format 3 instead of 1, 8-bit samples,
        // and a valid header with no data chunk.
        foreach (var wav in new[] { Encoding.ASCII.GetBytes("RIFF\0\0\0\0AVI "), Wav(3, 16, true), Wav(1, 8, true), Wav(1, 16, false) })
        { Put("sounds/bad.wav", wav); Assert.Throws<InvalidDataException>(() => Files.Sound(host, "bad")); }
        // Format 1, 16 bits, with data: 4 data bytes at block align 2 give 2 samples.
        Put("sounds/bad.wav", Wav(1, 16, true));
        Assert.Equal(2, Files.Sound(host, "bad").samples);
    }
}
