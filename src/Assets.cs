/*
 * Loads mod assets from disk through IModHost and turns them into Unity objects, caching each
 * result by name in static dictionaries so a repeat request returns the same object. FolderHost
 * resolves relative asset paths against one directory and places prefabs into a ZNetScene's prefab
 * list and hash lookup. ItemModel.BuildModel takes a mesh from Files.Mesh, copies it, and gives
 * each submesh slot a material from NativeSurface, remapping that slot's UVs into a region of a
 * native game texture. ArtMaterials.Apply instead retextures existing renderers' shared materials,
 * choosing the texture by the suffix of each material's name.
 */
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>Reads mod assets from a folder on disk and registers prefabs
/// with the scene.</summary>
internal sealed class FolderHost : IModHost
{
    /// <summary>
    /// Root folder that every relative asset path is combined with.
    /// </summary>
    private readonly string directory;

    public FolderHost(BepInEx.Logging.ManualLogSource log, string directory)
    {
        Log = log;
        this.directory = directory;
    }
    public BepInEx.Logging.ManualLogSource Log { get; }
    /// <summary>
    /// Throws from File.ReadAllBytes when the file is absent; callers that can tolerate absence
    /// check HasAsset first, as PrefabIcon does.
    /// </summary>
    public byte[] ReadAsset(string path) => File.ReadAllBytes(Path.Combine(directory, path));
    public bool HasAsset(string path) => File.Exists(Path.Combine(directory, path));
    /// <summary>
    /// Null prefabs are skipped. Other list entries with the same name are removed, the prefab is
    /// added once, and only the live scene also gets a name-hash lookup entry.
    /// </summary>
    public void AddPrefabs(ZNetScene scene, System.Collections.Generic.IEnumerable<GameObject> prefabs)
    {
        foreach (
            GameObject prefab in prefabs
        )
        {
            if (prefab == null)
                continue;
            // Key for the named-prefab dictionary below; an existing entry under the same hash is
            // overwritten.
            int hash = prefab.name.GetStableHashCode();
            // An update or rejoin must replace, not duplicate, Valheim's prefab list.
            scene.m_prefabs.RemoveAll(existing =>
                existing != prefab && existing != null && existing.name == prefab.name
            );
            // Keeps a prefab that is already listed, for example from an earlier call or a
            // duplicate in the input, from appearing twice.
            if (!scene.m_prefabs.Contains(prefab))
                scene.m_prefabs.Add(prefab);
            // A ZNetScene other than ZNetScene.instance only has its prefab list changed.
            if (scene == ZNetScene.instance)
                KnownPrefabs(scene)[hash] = prefab;
        }
    }

    /// <summary>
    /// Harmony reference to ZNetScene's non-public m_namedPrefabs dictionary, read and written
    /// through KnownPrefabs(scene).
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<
        ZNetScene,
        System.Collections.Generic.Dictionary<int, GameObject>
    > KnownPrefabs = HarmonyLib.AccessTools.FieldRefAccess<
        ZNetScene,
        System.Collections.Generic.Dictionary<int, GameObject>
    >("m_namedPrefabs");
}

internal static class Files
{
    internal sealed class Model
    {
        public Mesh mesh;
        public string[] slots;
    }

    private static readonly System.Collections.Generic.Dictionary<string, Model> Models = new();
    private static readonly System.Collections.Generic.Dictionary<
        string,
        Sprite
    > Icons = new();
    private static readonly System.Collections.Generic.Dictionary<
        string,
        AudioClip
    > Audio = new();

    /// <summary>
    /// Reads a 4-byte ASCII tag, an Int32 slot count, then for each slot a length-prefixed UTF-8
    /// name, a vertex count, per-vertex position, normal and UV floats, and an index list local to
    /// that slot. The cached Mesh is shared, so BuildModel instantiates a copy before editing it.
    /// </summary>
    internal static Model Mesh(IModHost host, string name)
    {
        if (Models.TryGetValue(name, out Model cached))
            return cached;
        using var reader = new BinaryReader(
            new MemoryStream(host.ReadAsset("meshes/" + name + ".bfm"))
        );
        // A bad tag throws before anything is cached, so a later call retries the read.
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "BFM5")
            throw new InvalidDataException("Unrecognized mesh format for " + name + ".");

        int slotCount = reader.ReadInt32();
        var slots = new string[slotCount];
        var vertices = new System.Collections.Generic.List<Vector3>();
        var normals = new System.Collections.Generic.List<Vector3>();
        var uvs = new System.Collections.Generic.List<Vector2>();
        var parts = new System.Collections.Generic.List<int[]>(slotCount);
        Vector3 Vector()
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        for (int slot = 0; slot < slotCount; slot++)
        {
            slots[slot] = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
            int vertexCount = reader.ReadInt32();
            // All slots share one vertex buffer, so this slot's vertices start after the earlier
            // slots' vertices.
            int offset = vertices.Count;
            for (int i = 0; i < vertexCount; i++)
            {
                vertices.Add(Vector());
                normals.Add(Vector());
                uvs.Add(new(reader.ReadSingle(), reader.ReadSingle()));
            }
            // Indices are stored relative to the slot's own vertices and shifted by offset.
            // Example: if slot 0 has 10 vertices, slot 1's index 0 becomes 10.
            int[] indices = new int[reader.ReadInt32()];
            for (int i = 0; i < indices.Length; i++)
                indices[i] = offset + reader.ReadInt32();
            parts.Add(indices);
        }
        // 16-bit indices cannot address more than 65536 vertices, so 70,000 vertices selects
        // UInt32.
        var mesh = new Mesh
        {
            name = "gunnr_" + name,
            indexFormat =
                vertices.Count > 65535
                    ? UnityEngine.Rendering.IndexFormat.UInt32
                    : UnityEngine.Rendering.IndexFormat.UInt16
        };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        // One submesh per slot, in slot order, so submesh i, slots[i] and material i in BuildModel
        // line up.
        mesh.subMeshCount = parts.Count;
        for (int slot = 0; slot < parts.Count; slot++)
            mesh.SetTriangles(parts[slot], slot);
        // Tangents are derived from the normals and UVs, so they are computed after both are set.
        mesh.RecalculateTangents();
        var model = new Model { mesh = mesh, slots = slots };
        Models.Add(name, model);
        return model;
    }

    /// <summary>
    /// LoadImage replaces the 2×2 placeholder with the PNG's size, and its third argument frees the
    /// CPU-side pixel copy. The sprite covers the whole texture with its pivot at the center. A
    /// failed decode throws before caching.
    /// </summary>
    internal static Sprite Icon(IModHost host, string name)
    {
        if (Icons.TryGetValue(name, out Sprite cached))
            return cached;
        var texture = new Texture2D(2, 2) { name = name };
        if (!ImageConversion.LoadImage(texture, host.ReadAsset("icons/" + name + ".png"), true))
            throw new InvalidDataException("Invalid image for " + name + ".");
        var sprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            Vector2.one * 0.5f
        );
        sprite.name = name;
        Icons.Add(name, sprite);
        return sprite;
    }

    // A prefab uses its own icon from the icons folder when one exists;
    // otherwise it keeps the given fallback sprite.
    internal static Sprite PrefabIcon(IModHost host, string id, Sprite fallback = null)
    {
        // The HasAsset check avoids the exception that ReadAsset would throw for a missing icon.
        return host.HasAsset("icons/" + id + ".png") ? Icon(host, id) : fallback;
    }

    /// <summary>
    /// A null or empty name returns null without reading. Otherwise the RIFF/WAVE header is
    /// checked, the chunks are walked, and the first 16-bit data chunk found after a PCM fmt chunk
    /// is converted to a clip.
    /// </summary>
    internal static AudioClip Sound(IModHost host, string name)
    {
        if (string.IsNullOrEmpty(name))
            return null;
        if (Audio.TryGetValue(name, out AudioClip cached))
            return cached;
        using var stream = new MemoryStream(host.ReadAsset("sounds/" + name + ".wav"));
        using var reader = new BinaryReader(stream);
        static string ChunkId(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }
        if (ChunkId(reader) != "RIFF")
            throw new InvalidDataException("Invalid WAV for " + name + ".");
        // The RIFF size field is skipped; the walk bounds itself by the actual stream length.
        reader.ReadInt32();
        if (ChunkId(reader) != "WAVE")
            throw new InvalidDataException("Invalid WAV for " + name + ".");
        int channels = 0,
            rate = 0,
            bits = 0;
        // Each chunk needs at least an 8-byte header: a four-character ID and an Int32 length.
        while (stream.Length - stream.Position >= 8)
        {
            string chunk = ChunkId(reader);
            int length = reader.ReadInt32();
            // A negative length, or one longer than the bytes left, ends the walk and reaches the
            // throw below.
            if (length < 0 || length > stream.Length - stream.Position)
                break;
            // Chunks are padded to an even size, so a 17-byte chunk advances 18 bytes.
            long next = stream.Position + length + (length & 1);
            if (chunk == "fmt ")
            {
                short format = reader.ReadInt16();
                channels = reader.ReadInt16();
                rate = reader.ReadInt32();
                // Skips the byte rate and block align, which are not needed here.
                reader.ReadInt32();
                reader.ReadInt16();
                bits = reader.ReadInt16();
                // A non-PCM format stops parsing, which leads to the throw below.
                if (format != 1)
                    break;
            }
            // A data chunk that comes before fmt still has channels at 0 and is skipped.
            if (chunk == "data" && channels > 0 && bits == 16)
            {
                // Two bytes per sample; an odd trailing byte is dropped. Dividing by 32768 maps
                // −32768..32767 into [−1, 1).
                var samples = new float[length / 2];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = reader.ReadInt16() / 32768f;
                // The length is given in frames. Example: 8000 data bytes in stereo give 4000
                // samples and 2000 frames.
                var clip = AudioClip.Create(
                    "Gunnr " + name,
                    samples.Length / channels,
                    channels,
                    rate,
                    false
                );
                clip.SetData(samples, 0);
                Audio.Add(name, clip);
                return clip;
            }
            stream.Position = next;
        }
        // Reached when no acceptable data chunk was found.
        throw new InvalidDataException("No 16-bit PCM audio found for " + name + ".");
    }
}

internal static class ArtMaterials
{
    private static readonly System.Collections.Generic.Dictionary<
        string,
        Texture2D
    > Textures = new();

    /// <summary>
    /// Each part must have a MeshRenderer. Because its shared materials are edited in place, every
    /// renderer using those materials changes too. Names ending in _pine, _oak or _ash get
    /// wood-grain, and all others get surface-grit. Each texture is loaded once with mipmaps,
    /// repeat wrap and trilinear filtering.
    /// </summary>
    public static void Apply(IModHost host, params Transform[] parts)
    {
        foreach (
            Material material in parts.SelectMany(part =>
                part.GetComponent<MeshRenderer>().sharedMaterials
            )
        )
        {
            string slot = material.name;
            // Ordinal, case-sensitive suffix match on the material's name.
            bool wood = slot.EndsWith("_pine", System.StringComparison.Ordinal) || slot.EndsWith("_oak", System.StringComparison.Ordinal) || slot.EndsWith("_ash", System.StringComparison.Ordinal);
            string asset = wood ? "wood-grain" : "surface-grit";
            if (!Textures.TryGetValue(asset, out Texture2D surface))
            {
                surface = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!ImageConversion.LoadImage(surface, host.ReadAsset("textures/" + asset + ".png"), true))
                    throw new System.FormatException("Cannot load " + asset + " texture.");
                surface.name = asset;
                surface.wrapMode = TextureWrapMode.Repeat;
                surface.filterMode = FilterMode.Trilinear;
                Textures.Add(asset, surface);
            }
            material.mainTexture = surface;
            // Wood, hemp and flint become matte: no metal, smoothness 0.14 set under both shader
            // property names, and the metallic gloss map removed along with its keyword so it
            // cannot override those values. Hemp and flint still use surface-grit.
            if (wood || slot.EndsWith("_hemp", System.StringComparison.Ordinal) || slot.EndsWith("_flint", System.StringComparison.Ordinal))
            {
                if (material.HasProperty("_Metallic"))
                    material.SetFloat("_Metallic", 0f);
                if (material.HasProperty("_Glossiness"))
                    material.SetFloat("_Glossiness", 0.14f);
                if (material.HasProperty("_Smoothness"))
                    material.SetFloat("_Smoothness", 0.14f);
                if (material.HasProperty("_MetallicGlossMap"))
                    material.SetTexture("_MetallicGlossMap", null);
                material.DisableKeyword("_METALLICGLOSSMAP");
            }
        }
    }
}

internal static class ItemModel
{
    /// <summary>
    /// The mesh copy is placed on a child object on the parent's layer, keeping its local
    /// transform. For each slot, finish may rename the surface key. Every vertex used by the slot
    /// is mapped as uv' = rect.min + uv × rect.size. Example: rect (0.20, 0.52)–(0.39, 0.69) maps
    /// uv (0.5, 0.5) to (0.295, 0.605).
    /// </summary>
    internal static GameObject BuildModel(
        ObjectDB db,
        IModHost host,
        Transform parent,
        string meshName,
        bool dropCollider = true,
        System.Func<string, string> finish = null
    )
    {
        Files.Model model = Files.Mesh(host, meshName);
        Mesh mesh = Object.Instantiate(model.mesh);
        var visual = new GameObject("Field Artillery " + meshName)
        {
            layer = parent.gameObject.layer
        };
        visual.transform.SetParent(parent, false);
        visual.AddComponent<MeshFilter>().sharedMesh = mesh;
        Vector2[] uvs = mesh.uv;
        var materials = new Material[model.slots.Length];
        for (int part = 0; part < model.slots.Length; part++)
        {
            string key = model.slots[part];
            (Material native, Rect rect) = NativeSurface(db, finish?.Invoke(key) ?? key);
            materials[part] = native;
            // Distinct keeps a vertex shared by several triangles from being remapped more than
            // once. Slots never share vertices, because Files.Mesh gives each slot its own range.
            foreach (int index in mesh.GetTriangles(part).Distinct())
                uvs[index] = rect.min + Vector2.Scale(uvs[index], rect.size);
        }
        mesh.uv = uvs;
        // The UVs changed, so the tangents are recomputed.
        mesh.RecalculateTangents();
        visual.AddComponent<MeshRenderer>().sharedMaterials = materials;
        // The box fits the mesh's local bounds, with every side at least 0.05, so flat meshes
        // still get volume.
        if (dropCollider)
        {
            var collider = visual.AddComponent<BoxCollider>();
            collider.center = mesh.bounds.center;
            collider.size = Vector3.Max(mesh.bounds.size, Vector3.one * 0.05f);
        }
        return visual;
    }

    // Each surface is built once from a native item's material; its source
    // texture supplies the map and the UV region the mesh is remapped into.
    private static readonly System.Collections.Generic.Dictionary<
        string,
        Material
    > Surfaces = new();

    /// <summary>
    /// Maps the key to a source item, texture name, UV region and tint; keys not in the table use
    /// the last row. The material is built once per key, so aliases such as "wood" and "worked_ash"
    /// get separate but identical materials.
    /// </summary>
    internal static (Material, Rect) NativeSurface(ObjectDB db, string key)
    {
        (string Item, string Texture, Rect Region, Color Tint) source = key switch
        {
            "wood" or "worked_ash"
                => ("SpearFlint", "Planks1c", Rect.MinMaxRect(0.035f, .18f, .965f, .79f), new Color(0.82f, 0.77f, 0.69f)),
            "rawwood" => ("SpearFlint", "Planks1c", Rect.MinMaxRect(0.06f, .21f, .95f, .76f), new Color(0.67f, 0.59f, 0.48f)),
            "finewood" => ("SpearFlint", "Planks1c", Rect.MinMaxRect(0.041f, .24f, .951f, .73f), new Color(0.58f, 0.43f, 0.36f)),
            "leather" => ("LeatherScraps", "leatherscraps_d", Rect.MinMaxRect(0.30f, 0.47f, 0.50f, 0.61f), new Color(0.84f, 0.76f, 0.67f)),
            "flint" or "chipped_flint" => ("SpearFlint", "flint", Rect.MinMaxRect(0.08f, .08f, .92f, .92f), Color.white),
            "bronze" or "aged_bronze" => ("SpearBronze", "BronzeSpear_d", Rect.MinMaxRect(0.20f, 0.52f, 0.39f, 0.69f), new Color(1.08f, 0.99f, 0.83f)),
            "ember" => ("SpearBronze", "BronzeSpear_d", Rect.MinMaxRect(0.20f, 0.52f, 0.39f, 0.69f), new Color(0.94f, 0.41f, 0.13f)),
            "silver" => ("KnifeSilver", "silverknife_d", Rect.MinMaxRect(0.51f, 0.55f, 0.87f, 0.86f), new Color(0.90f, 0.94f, 0.97f)),
            "blackmetal" => ("BlackMetal", "blackmetal_d", Rect.MinMaxRect(0.11f, 0.30f, 0.58f, 0.71f), new Color(0.91f, 0.95f, 0.88f)),
            "repeater_blackmetal" => ("BlackMetal", "blackmetal_d", Rect.MinMaxRect(0.11f, 0.30f, 0.58f, 0.71f), new Color(0.57f, 0.67f, 0.54f)),
            "blackmarble" => ("BlackMarble", "marble_item_d", Rect.MinMaxRect(0.10f, .11f, .89f, .89f), new Color(0.82f, 0.86f, 0.82f)),
            "blackwood" => ("Blackwood", "blackwood_d", Rect.MinMaxRect(0.20f, 0.13f, 0.83f, 0.82f), new Color(0.88f, 0.72f, 0.64f)),
            "dark" => ("CrossbowArbalest", "Arbalest_d", Rect.MinMaxRect(.53f, .09f, .92f, .49f), new Color(0.10f, 0.11f, 0.12f)),
            _ => ("CrossbowArbalest", "Arbalest_d", Rect.MinMaxRect(.53f, .09f, .92f, .49f), new Color(0.57f, 0.61f, 0.65f))
        };
        // The region comes from the table on every call, including when the material is cached.
        if (!Surfaces.TryGetValue(key, out Material cached))
        {
            GameObject sourcePrefab = db.GetItemPrefab(source.Item);
            // If the source item or a material with the named texture is not found, the material
            // on the CrossbowArbalest's attach/Unloaded renderer is used.
            Material original =
                sourcePrefab?.GetComponentsInChildren<MeshRenderer>(true)
                    .SelectMany(r => r.sharedMaterials)
                    .FirstOrDefault(m => m != null && m.mainTexture?.name == source.Texture)
                ?? db.GetItemPrefab("CrossbowArbalest")
                    .transform.Find("attach/Unloaded")
                    .GetComponent<MeshRenderer>()
                    .sharedMaterial;
            // "iron" has no row of its own and takes the last row's texture, but is still treated
            // as metal.
            bool metal = key is "iron" or "dark" or "bronze" or "silver" or "aged_bronze" or "ember" or "blackmetal" or "repeater_blackmetal";
            if (metal)
            {
                // Every alloy uses the native Iron material, carrying the
                // source's own texture and normal map.
                cached = new Material(db.GetItemPrefab("Iron").GetComponentInChildren<MeshRenderer>(true).sharedMaterial)
                {
                    mainTexture = original.mainTexture
                };
                Texture normal = original.GetTexture("_BumpMap");
                cached.SetTexture("_BumpMap", normal);
                // The normal-map keyword must match whether a bump texture exists, so it is
                // toggled along with it.
                if (normal == null)
                    cached.DisableKeyword("_NORMALMAP");
                else
                    cached.EnableKeyword("_NORMALMAP");
                cached.SetFloat("_BumpScale", .35f);
                // "dark" is fully non-metallic, and silver is glossier (0.38) than the other
                // alloys (0.22).
                cached.SetFloat("_Metallic", key == "dark" ? 0f : .35f);
                cached.SetFloat("_Glossiness", key == "silver" ? .38f : .22f);
            }
            else
            {
                // Other surfaces copy the native source material; marble
                // gets a slight sheen.
                cached = new Material(original);
                if (key == "blackmarble")
                {
                    cached.SetFloat("_Metallic", .04f);
                    cached.SetFloat("_Glossiness", .12f);
                }
            }
            cached.name = "Field Artillery " + key;
            // The tint goes through the material's main color; bronze's red channel of 1.08
            // exceeds 1.
            cached.color = source.Tint;
            if (key == "ember")
            {
                // Only "ember" glows, using a fixed dim orange emission.
                cached.EnableKeyword("_EMISSION");
                cached.SetColor("_EmissionColor", new Color(0.48f, .075f, .012f));
            }
            Surfaces.Add(key, cached);
        }
        return (cached, source.Region);
    }
}
