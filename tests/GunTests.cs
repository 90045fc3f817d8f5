/*
 * Exercises the boat-mounted gun end to end. Each test first mans a freshly placed speedboat
 * through its Grips. It then drives input and simulated time and reads results from the boat's
 * networked state, the barrel transforms and target health. Static fields hold the player, boat
 * and gun between Man and the assertions, so Man must run first in every test.
 */
using System.Linq;
using Solrenia.FieldArtillery;
using UnityEngine;
using Xunit;

public class GunTests
{
    static Player player; static GameObject boat; static Gun gun;
    /// <summary>
    /// Loaded rounds are read from the boat's ZDO rather than the Gun component, so assertions see
    /// the networked count.
    /// </summary>
    static int Rounds => boat.GetComponent<ZNetView>().GetZDO().GetInt("rounds");
    /// <summary>
    /// DeltaAngle folds Euler angles into -180..180, so a swivel at 303 degrees reads as -57. Pitch
    /// is negated so that raising the barrel gives a positive value.
    /// </summary>
    static (int, int) Aim => (Mathf.RoundToInt(Mathf.DeltaAngle(0f, gun.m_swivel.localEulerAngles.y)), Mathf.RoundToInt(-Mathf.DeltaAngle(0f, boat.transform.Find("barrel").localEulerAngles.x)));
    /// <summary>
    /// The tests expect 0.63 while a bolt sits on the barrel and 0 right after a shot.
    /// </summary>
    static float BoltScale => boat.transform.Find("barrel/Field Artillery poly-bolt").localScale.x;

    /// <summary>A speedboat on land, manned by the player, who keeps the given bolts.</summary>
    static void Man(int bolts)
    {
        player = Game.Start(); player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BoltIron"), bolts);
        gun = (boat = Game.Place(SurtlingSpeedboat.Prefab, new Vector3(3f, 0f, 0f))).GetComponent<Gun>();
        Game.Use(boat, "Grips");
    }

    static Character Target(float x, float z)
    {
        var target = World.Spawn("Greydwarf", new Vector3(x, 0f, z)).GetComponent<Character>();
        // Aims twice, 0.3 s apart, from the muzzle at a point 0.9 above the target's feet. The
        // second pass corrects for the barrel having moved during the first step.
        for (int i = 0; i < 2; i++) { player.m_lookDir = (target.transform.position + Vector3.up * 0.9f - boat.transform.Find("barrel/muzzle").position).normalized; World.Step(0.3f); }
        return target;
    }

    [Fact]
    public void GunnerLoadsAimsAndShootsABoltIntoATarget()
    {
        Man(2); Game.Use(boat, "Slot");
        Assert.Equal((player.GetPlayerID(), 1, 1, (IDoodadController)gun), (gun.User, Rounds, player.GetInventory().CountItems("$item_boltiron"), player.GetDoodadController()));
        // The second Greydwarf stands just beyond the target on nearly the same line. Its health
        // staying at 40 shows the bolt stops in the first body.
        var behind = World.Spawn("Greydwarf", new Vector3(10.2f, 0f, 20.6f)).GetComponent<Character>(); var target = Target(10f, 20f);
        Assert.Equal(0.63f, BoltScale);
        ZInput.Press("Attack"); World.Step(0.5f);
        // One bolt takes the target from 40 to -40, so a hit deals 80. The round count drops to 0
        // and the bolt model shrinks away.
        Assert.Equal((-40f, 40f, player, 0, 0f), (target.GetHealth(), behind.GetHealth(), target.m_lastHit.GetAttacker(), Rounds, BoltScale));
        Assert.Equal(new[] { "sfx_arbalest_reload", "sfx_arbalest_fire" }, AudioSource.Played.Select(cue => cue.clip.name));
        Game.Use(boat, "Grips");
        Assert.Equal((0L, false), (gun.User, player.IsAttached()));
    }

    [Fact]
    public void AimFollowsTheLookRelativeToTheCraftAtTraverseSpeedWithinTheLimits()
    {
        Man(0); boat.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        player.m_lookDir = Quaternion.Euler(-60f, 180f, 0f) * Vector3.forward;
        // Boat yaw 90 and look yaw 180 ask for 90 degrees relative to the craft. Both axes move 23
        // degrees in 0.2 s, then yaw stops at 57 and pitch at 24.
        World.Step(0.2f); Assert.Equal((23, 23), Aim);
        World.Step(1f); Assert.Equal((57, 24), Aim);
        player.m_lookDir = Quaternion.Euler(40f, 0f, 0f) * Vector3.forward;
        // Looking down and the other way swings yaw to its opposite limit, -57, and pitch down to
        // -9.
        World.Step(2f); Assert.Equal((-57, -9), Aim);
    }

    [Fact]
    public void FiresOnlyALoadedRoundAndOncePerInterval()
    {
        Man(2); ZInput.Press("Attack"); var target = Target(3f, 10f);
        // Three loads from two bolts: the third shows the missing-ammo message, and no shot lands
        // until time advances.
        Game.Use(boat, "Slot"); Game.Use(boat, "Slot"); Game.Use(boat, "Slot");
        Assert.Equal((2, 0, 40f), (Rounds, player.GetInventory().CountItems("$item_boltiron"), target.GetHealth()));
        Assert.Contains("No BoltIron to load.", MessageHud.Shown);
        World.Step(0.3f);
        Assert.Equal((1, 0f, -40f), (Rounds, BoltScale, target.GetHealth()));
        World.Step(0.4f); Assert.Equal(0, Rounds);
        // Attack stays held, yet health stops at -120 (40 - 2 x 80), so nothing fires once both
        // loaded rounds are spent.
        World.Step(1f); Assert.Equal((-120f, 0, 0f), (target.GetHealth(), Rounds, BoltScale));
    }

    [Fact]
    public void MannedGunKeepsTheBoatAndItsGunner()
    {
        Man(0);
        Assert.False(player.RemovePiece(boat.GetComponent<Piece>()));
        // A second player with ID 8 uses the occupied Grips, and the gun keeps the first gunner
        // until he lets go.
        var other = new GameObject("Other").AddComponent<Player>(); other.m_playerID = 8L; other.m_hovering = boat.transform.Find("Grips").gameObject; other.Use();
        Assert.Equal((false, player.GetPlayerID()), (other.IsAttached(), gun.User));
        Game.Use(boat, "Grips"); other.Use();
        Assert.Equal((true, 8L), (other.IsAttached(), gun.User));
        other.StopDoodadControl();
        // Only with nobody at the gun can the boat be removed.
        Assert.True(player.RemovePiece(boat.GetComponent<Piece>()));
    }
}
