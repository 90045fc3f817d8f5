/*
 * Covers the coal-fired gyrocopter from registration through boarding, flight and removal. Each
 * test places the craft two units from a freshly started player, optionally filling its hopper
 * with coal. It then presses inputs for spans of simulated time through Hold and checks seats,
 * position, fuel and messages. Seat role 0 is the pilot controls and role 1 the passenger steps.
 * Seated needs both that the player is attached and that the craft records the player's ZDOID in
 * that role.
 */
using System.Linq;
using Solrenia.FieldArtillery;
using UnityEngine;
using Xunit;

public class GyrocopterTests
{
    Player player; GameObject go; Gyrocopter craft; Container hopper;

    void Place(int coal = 5, bool sceneFirst = false)
    {
        player = Game.Start(sceneFirst); go = Game.Place(GyrocopterAssets.PrefabId, new Vector3(2f, 0f, 0f));
        craft = go.GetComponent<Gyrocopter>(); hopper = go.GetComponentInChildren<Container>();
        if (coal > 0) hopper.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coal"), coal);
    }
    /// <summary>
    /// Keys are released after each span, so every Hold starts from no input.
    /// </summary>
    static void Hold(float seconds, params string[] keys) { foreach (var k in keys) ZInput.Press(k); World.Step(seconds); ZInput.ReleaseAll(); }
    bool Seated(int role) => player.IsAttached() && craft.Rider(role) == player.GetZDOID();

    [Theory, InlineData(false), InlineData(true)]
    public void PieceIsRegisteredOnceInEitherWakeOrder(bool sceneFirst)
    {
        // Copying the ObjectDB into itself repeats registration. In either wake order the prefab
        // must still appear exactly once.
        Game.Start(sceneFirst); ObjectDB.instance.CopyOtherDB(ObjectDB.instance); Place(0, sceneFirst);
        var prefab = Game.HammerPiece(GyrocopterAssets.PrefabId); var piece = prefab.GetComponent<Piece>();
        Assert.Single(ZNetScene.instance.m_prefabs, p => p.name == GyrocopterAssets.PrefabId);
        Assert.Equal(("Surtling Gyrocopter", "$piece_forge", 5, 650f), (piece.m_name, piece.m_craftingStation.m_name, piece.m_resources.Length, prefab.GetComponent<WearNTear>().m_health));
        Assert.True(craft.Valid && craft.IsLanded);
    }

    [Fact]
    public void BothSeatsBoardAndLeaveBesideTheCraft()
    {
        Place(); Game.Use(go, "Pilot controls");
        Assert.True(Seated(0)); Assert.IsType<GyrocopterStation>(player.GetDoodadController()); Assert.True(craft.Occupied);
        Game.Use(go, "Pilot controls");
        // Leaving sets the player on the ground at y 0, off to the side of the craft at x 2, below
        // x 1.2.
        Assert.False(player.IsAttached()); Assert.True(craft.Rider(0).IsNone()); Assert.Equal(0f, player.transform.position.y, 2); Assert.True(player.transform.position.x < 1.2f);
        Game.Use(go, "Passenger steps"); Assert.True(Seated(1));
        // A teleporting rider is dropped, so the craft no longer counts as occupied after one
        // step.
        player.m_teleporting = true; World.Step(0.1f); Assert.False(craft.Occupied);
    }

    [Fact]
    public void PilotFliesOnCoalAndLands()
    {
        // From the passenger seat, Jump and Forward do nothing: the craft stays where it was
        // placed.
        Place(); Game.Use(go, "Passenger steps"); Hold(1f, "Jump", "Forward");
        Assert.Equal(new Vector3(2f, 0f, 0f), go.transform.position);
        Game.Use(go, "Passenger steps"); Game.Use(go, "Pilot controls");
        var rotor = go.transform.Find("Rotor").localRotation; Hold(2f, "Jump", "Forward", "Left");
        // Jump climbs, while Forward with Left carries it to negative x and turns its heading past
        // 180 degrees.
        Assert.True(craft.IsBurning && go.transform.position.y > 2f && go.transform.position.x < 0f && go.transform.eulerAngles.y > 180f);
        // Burning moves one coal from the hopper (5 to 4) into the fuel value, which is already
        // below 19.
        Assert.Equal(4, hopper.GetInventory().CountItems("$item_coal")); Assert.True(go.GetComponent<ZNetView>().GetZDO().GetFloat("fuel") < 19f);
        Assert.NotEqual(rotor, go.transform.Find("Rotor").localRotation);
        // Getting out is refused in the air. Crouch then descends until the craft is landed with
        // the burner off.
        Game.Use(go, "Pilot controls"); Assert.True(player.IsAttached()); Assert.Contains("Land the gyrocopter before getting out.", MessageHud.Shown);
        Hold(4f, "Crouch"); Assert.True(craft.IsLanded && !craft.IsBurning); Assert.Equal(0f, go.transform.position.y, 1);
        Game.Use(go, "Pilot controls"); Assert.False(player.IsAttached());
    }

    [Fact]
    public void OnASlopeItCountsAsLandedAndCanBeBoarded()
    {
        // Ground rising 0.2 per unit of z tilts the resting craft, yet after it settles the pilot
        // seat is still granted.
        Place(); World.Ground = (x, z) => z * 0.2f; World.Step(1f);
        Game.Use(go, "Pilot controls"); Assert.True(Seated(0));
    }

    [Fact]
    public void WithoutCoalItDoesNotClimb()
    {
        Place(0); Game.Use(go, "Pilot controls"); Hold(1f, "Jump");
        Assert.False(craft.IsBurning); Assert.True(go.transform.position.y < 0.1f);
    }

    [Fact]
    public void HopperOpensOnlyWhenLanded()
    {
        Place(); Game.Use(go, "Coal hopper hatch"); Assert.Equal(hopper, InventoryGui.Current); InventoryGui.Hide();
        Game.Use(go, "Pilot controls"); Hold(1f, "Jump"); MessageHud.Shown.Clear();
        // Once airborne, interacting shows the land message and an open request from sender 42
        // answers $msg_inuse. Nothing opens.
        hopper.Interact(player, false, false); go.GetComponent<ZNetView>().InvokeRPC("RPC_RequestOpen", 42L);
        Assert.Null(InventoryGui.Current); Assert.Equal(new[] { "Land before opening the coal hopper.", "$msg_inuse" }, MessageHud.Shown);
    }

    [Fact]
    public void OccupiedOrAirborneCraftCannotBeRemoved()
    {
        Place(0); Game.Use(go, "Pilot controls"); Assert.False(player.RemovePiece(go.GetComponent<Piece>()));
        // Unmanned but lifted 4 units, it still cannot be removed. After 4 s it has come down and
        // removal succeeds.
        Game.Use(go, "Pilot controls"); go.transform.position += Vector3.up * 4f; Assert.False(player.RemovePiece(go.GetComponent<Piece>()));
        World.Step(4f); Assert.True(player.RemovePiece(go.GetComponent<Piece>()));
    }

    [Fact]
    public void SeatIsRefusedWhenMovingOpenOccupiedLateOrFar()
    {
        // Each refusal must leave the player unseated and show exactly this one message.
        void Refused() { MessageHud.Shown.Clear(); Game.Use(go, "Pilot controls"); Assert.False(player.IsAttached()); Assert.Equal("Stop and close the coal hopper before boarding.", MessageHud.Shown.Single()); }
        Place(); go.GetComponent<Rigidbody>().linearVelocity = Vector3.forward * 3f; Refused();
        World.Step(1f); Game.Use(go, "Coal hopper hatch"); Refused(); InventoryGui.Hide();
        // With the craft stopped and the hopper closed again, a direct RequestSeat call still
        // leaves the pilot seat empty.
        craft.RequestSeat(0, player); Assert.True(craft.Rider(0).IsNone());
        // From x 8, six units from the craft, the seat is refused and nobody is recorded in it.
        player.transform.position = new Vector3(8f, 0f, 0f); Game.Use(go, "Pilot controls"); Assert.False(player.IsAttached()); Assert.True(craft.Rider(0).IsNone());
        // A second player, made local, takes the pilot seat. The first player, back beside the
        // craft, is then refused with the same message.
        var other = new GameObject("Other"); other.AddComponent<ZNetView>(); Player.m_localPlayer = other.AddComponent<Player>();
        Game.Use(go, "Pilot controls"); Player.m_localPlayer = player; player.transform.position = Vector3.zero; Refused();
    }

    [Fact]
    public void SeatIsFreedWhenTheHeartbeatStops()
    {
        Place(); Game.Use(go, "Pilot controls"); World.Step(2.5f); Assert.True(Seated(0));
        // Disabling the seat's station stops its updates. After 2.5 s of normal running the player
        // was still seated, but 3.5 s without updates frees the seat.
        go.GetComponentsInChildren<GyrocopterStation>()[0].enabled = false; World.Step(3.5f); Assert.True(craft.Rider(0).IsNone());
    }
}
