using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;

[assembly: InternalsVisibleTo("Tests")]

namespace Solrenia.FieldArtillery;

/// <summary>
/// The BepInEx entry point: reads assets from the folder beside the dll, patches the game for the gyrocopter and
/// registers the speedboat.
/// </summary>
[BepInPlugin(Id, "Field Artillery", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Id = "solrenia.fieldartillery";

    void Awake()
    {
        var host = new FolderHost(Logger, Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets"));
        GyrocopterAssets.Apply(Id, host);
        // The Polybolos is not a piece of its own; it carries only what the speedboat's bow gun reuses. Iron
        // fittings take the dark finish.
        SurtlingSpeedboat.Register(host, new MountedGun
        {
            Icon = Files.Icon(host, "polybolos"), Tints = slot => slot == "iron" ? "dark" : slot,
            Fire = new FireSpec { Speed = 70f, Interval = 0.6f }, Round = new HitData.DamageTypes { m_pierce = 80f }, Feed = "BoltIron",
            Sounds = new GunSounds { Fire = "sfx_arbalest_fire", Load = "sfx_arbalest_reload" }
        });
        Logger.LogInfo("Field Artillery loaded: gyrocopter and speedboat registered.");
    }
}
