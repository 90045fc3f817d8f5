/*
 * Drives the Surtling Speedboat, which runs on the Gyrocopter logic in marine mode, through its
 * helm, ramming and idle drifting. Place starts a game and puts the boat at x 40. Board also adds
 * five coal and uses the helm from just beside the hull. Health reads a target's networked health
 * and falls back to 40, the value each Greydwarf starts from.
 */
using Solrenia.FieldArtillery;
using UnityEngine;
using Xunit;

public class SpeedboatTests
{
    Player player; GameObject boat; Gyrocopter craft; Rigidbody body;

    void Place() { player = Game.Start(); boat = Game.Place(SurtlingSpeedboat.Prefab, new Vector3(40f, 0f, 0f)); craft = boat.GetComponent<Gyrocopter>(); body = boat.GetComponent<Rigidbody>(); }
    void Board()
    {
        Place(); boat.GetComponentInChildren<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coal"), 5);
        player.transform.position = new Vector3(39f, 0.5f, -1.5f); Game.Use(boat, "Speedboat helm");
    }
    static float Health(GameObject target) => target.GetComponent<ZNetView>().GetZDO().GetFloat("health", 40f);

    [Fact]
    public void HelmDrivesSteersAndLeaves()
    {
        Board(); var wheel = boat.transform.Find("Helm wheel"); var mount = wheel.localRotation; var motor = boat.GetComponentInChildren<AudioSource>();
        ZInput.Press("Run"); ZInput.Press("Right"); World.Step(1f); ZInput.ReleaseAll();
        // Run and Right without Forward neither light the burner nor use coal.
        Assert.Equal((false, 5), (craft.IsBurning, boat.GetComponentInChildren<Container>().GetInventory().CountItems("$item_coal")));
        // Forward alone must push cruise speed along z above 8, with the burner, burn effect and
        // engine sound all on.
        ZInput.Press("Forward"); World.Step(3f); float cruise = body.linearVelocity.z;
        Assert.True(player.IsAttached() && cruise > 8f && craft.IsBurning && motor.isPlaying && boat.transform.Find("Speedboat engine burn").gameObject.activeSelf);
        // Forward is still held, so Run boosts it: speed must rise more than 3 above cruise.
        ZInput.Press("Run"); World.Step(2f); Assert.True(body.linearVelocity.z > cruise + 3f);
        ZInput.Press("Right"); World.Step(1f); Assert.InRange(boat.transform.eulerAngles.y, 5f, 90f); Assert.NotEqual(mount, wheel.localRotation);
        // With no input for 8 s the boat slows to a stop, counts as landed, and the burner and
        // engine sound go off.
        ZInput.ReleaseAll(); World.Step(8f); Assert.True(craft.IsLanded && !craft.IsBurning && !motor.isPlaying);
        // Jump leaves the helm and clears the driver role.
        ZInput.Press("Jump"); World.Step(0.1f); Assert.False(player.IsAttached()); Assert.True(craft.Rider(0).IsNone());
    }

    [Fact]
    public void RammingAnEnemyAtSpeedHurtsItAsTheDriver()
    {
        Board(); var target = World.Spawn("Greydwarf", new Vector3(40f, 0f, 25f)); ZInput.Press("Forward"); World.Step(4f);
        // Damage from the ram is credited to the driver.
        Assert.True(Health(target) < 40f); Assert.Equal(player, target.GetComponent<Character>().m_lastHit.GetAttacker());
    }

    [Fact]
    public void UnriddenItFloatsDriftsToAStopAndKeepsTheHopperShutWhileMoving()
    {
        Place(); body.linearVelocity = Vector3.forward * 6f; World.Step(0.1f);
        boat.GetComponentInChildren<Container>().Interact(player, false, false);
        Assert.Null(InventoryGui.Current); Assert.Contains("Stop before opening the coal hopper.", MessageHud.Shown);
        // Left to drift, it settles at the surface, within 0.3 of y 0.
        World.Step(5f); Assert.True(craft.IsLanded); Assert.InRange(boat.transform.position.y, -0.3f, 0.3f);
    }

    [Fact]
    public void SlowHitsPiecesAndRepeatsWithinTheCooldownDoNoDamage()
    {
        foreach (var (spawn, key) in new (System.Func<GameObject>, string)[] { (() => World.Spawn("Greydwarf", new Vector3(40f, 0f, -8f)), "Backward"),
            (() => World.Spawn(SurtlingSpeedboat.Prefab, new Vector3(40f, 0f, 14f)), "Forward") })
        { Board(); var target = spawn(); ZInput.Press(key); World.Step(4f); Assert.Equal(40f, Health(target)); }
        Board(); var enemy = World.Spawn("Greydwarf", new Vector3(40f, 0f, 12f)); ZInput.Press("Forward");
        // Advances in 0.02 s steps, at most 200 of them (4 s), until the first hit lands.
        for (int i = 0; i < 200 && Health(enemy) == 40f; i++) World.Step(0.02f);
        float hit = Health(enemy); enemy.transform.position += Vector3.right * 5f; World.Step(0.02f);
        // The enemy steps away and back and the boat is pushed to 11 along z. The second contact
        // within the cooldown still leaves health unchanged.
        enemy.transform.position -= Vector3.right * 5f; body.linearVelocity = Vector3.forward * 11f; World.Step(0.1f);
        Assert.Equal(hit, Health(enemy));
    }
}
