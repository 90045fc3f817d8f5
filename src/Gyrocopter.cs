using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    /// <summary>
    /// The craft's controller, flying for the gyrocopter and on water for the speedboat (Marine). Seats, fuel, burning and
    /// the pilot's command live in the ZDO; riders ask the owner by RPC and the owner moves the craft.
    /// </summary>
    public sealed class Gyrocopter : MonoBehaviour
    {
        // One Coal burns 20 s. Flight: 8 m/s along the heading, 3 m/s climb, 1.5 m/s sink, 4 m/s² to change, 1.2 rad/s turn.
        const float BurnSeconds = 20f, Cruise = 8f, Climb = 3f, Sink = 1.5f, Accel = 4f, TurnRate = 1.2f;
        static readonly AccessTools.FieldRef<Player, Vector3> DetachOffset = AccessTools.FieldRefAccess<Player, Vector3>("m_detachOffset");
        [SerializeField] GyrocopterStation pilot, passenger; [SerializeField] Container hopper; [SerializeField] Transform propeller, rotor;
        [SerializeField] bool restrictToSurfacePlayers; [SerializeField] string fuel; [SerializeField] GameObject lamp, burn; [SerializeField] AudioSource motor;
        ZNetView nview; Rigidbody body; SpeedboatImpact impact; SpeedboatDrive drive;

        public bool Marine => GetComponent<Piece>() is { m_waterPiece: true };
        public bool Valid => nview && nview.IsValid();
        public bool IsBurning => Valid && nview.GetZDO().GetBool("burning");
        /// <summary>Nearly still, and for the gyrocopter on the ground.</summary>
        public bool IsLanded => body && body.linearVelocity.sqrMagnitude < 0.25f && (Marine || Grounded);
        public bool Occupied => !Rider(0).IsNone() || !Rider(1).IsNone();
        public bool CanFuel => IsLanded;
        internal float Rudder => drive?.Rudder ?? 0f;
        public ZDOID Rider(int role) => Valid ? nview.GetZDO().GetZDOID("rider" + role) : ZDOID.None;
        float Ground => Under(0f, 0f);
        /// <summary>On a slope the craft rests on the uphill corners of its frame (x ±0.555, z −1.47…1.23), so the highest ground under them counts.</summary>
        bool Grounded => transform.position.y <= Mathf.Max(Mathf.Max(Under(-1f, -1.47f), Under(-1f, 1.23f)), Mathf.Max(Under(1f, -1.47f), Under(1f, 1.23f))) + 0.1f;
        float Under(float x, float z) => ZoneSystem.instance.GetGroundHeight(transform.TransformPoint(new Vector3(x * 0.555f, 0f, z)));
        static long Now => ZNet.instance.GetTime().Ticks;
        float Age(string key) => (Now - nview.GetZDO().GetLong(key)) / 1e7f;
        /// <summary>The pilot's last command; one older than half a second counts as none.</summary>
        Vector3 Command => Age("commanded") > 0.5f ? Vector3.zero : nview.GetZDO().GetVec3("command", Vector3.zero);
        /// <summary>The name an inventory knows the item prefab by.</summary>
        internal static string ItemName(string prefab) => ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        static float WaterLevel(Vector3 point) { WaterVolume volume = null; return Floating.GetWaterLevel(point, ref volume); }

        internal void Configure(GyrocopterStation pilot, GyrocopterStation passenger = null, Container hopper = null, Transform propeller = null,
            Transform rotor = null, bool restrictToSurfacePlayers = false, string fuel = null, GameObject light = null, GameObject burn = null)
        {
            this.pilot = pilot; this.passenger = passenger; this.hopper = hopper; this.propeller = propeller; this.rotor = rotor;
            this.restrictToSurfacePlayers = restrictToSurfacePlayers; this.fuel = fuel; lamp = light; this.burn = burn;
        }
        internal void SetMotorAudio(AudioSource source) => motor = source;

        void Awake()
        {
            nview = GetComponent<ZNetView>(); body = GetComponent<Rigidbody>(); impact = GetComponent<SpeedboatImpact>();
            if (Marine) drive = new SpeedboatDrive(ZNetScene.instance.GetPrefab("Karve")?.GetComponent<Ship>());
            nview.Register<int, ZDOID>("RequestSeat", RPC_RequestSeat);
            nview.Register<int, bool>("SeatReply", (_, role, granted) => (role == 0 ? pilot : passenger).Boarded(granted));
            nview.Register<int>("ReleaseSeat", (_, role) => { if (nview.IsOwner()) nview.GetZDO().Set("rider" + role, ZDOID.None); });
            nview.Register<int>("Heartbeat", (_, role) => { if (nview.IsOwner()) nview.GetZDO().Set("beat" + role, Now); });
            nview.Register<Vector3>("Motion", (_, command) => { if (nview.IsOwner()) { nview.GetZDO().Set("command", command); nview.GetZDO().Set("commanded", Now); } });
        }

        internal void RequestSeat(int role, Player player) => nview.InvokeRPC("RequestSeat", role, player.GetZDOID());
        internal void ReleaseSeat(int role) => nview.InvokeRPC("ReleaseSeat", role);
        internal void SendHeartbeat(int role) => nview.InvokeRPC("Heartbeat", role);
        internal void SendMotion(Vector3 command) => nview.InvokeRPC("Motion", command);

        /// <summary>
        /// The owner grants a seat that is free or already the asker's, only while landed with the hopper closed, and not to
        /// a player under the water surface when restrictToSurfacePlayers; the asking peer's station gets the answer.
        /// </summary>
        void RPC_RequestSeat(long sender, int role, ZDOID player)
        {
            if (!nview.IsOwner()) return;
            var rider = Rider(role); var who = ZNetScene.instance.FindInstance(player);
            bool granted = (rider.IsNone() || rider == player) && IsLanded && !(hopper && hopper.IsInUse())
                && !(restrictToSurfacePlayers && who && who.transform.position.y < WaterLevel(who.transform.position));
            if (granted) { nview.GetZDO().Set("rider" + role, player); nview.GetZDO().Set("beat" + role, Now); }
            nview.InvokeRPC(sender, "SeatReply", role, granted);
        }

        /// <summary>AttachStop leaves the player at the detach offset in the anchor's space: that point, brought down onto the
        /// ground (or the water surface) beside the seat.</summary>
        internal void SetExit(Player player, Transform anchor)
        {
            ref var offset = ref DetachOffset(player); var exit = anchor.TransformPoint(offset);
            exit.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(exit), WaterLevel(exit)); offset = anchor.InverseTransformPoint(exit);
        }

        void FixedUpdate()
        {
            if (!Valid || !nview.IsOwner()) return;
            var zdo = nview.GetZDO(); float dt = Time.fixedDeltaTime;
            // A rider whose heartbeat stopped (gone without leaving) frees the seat.
            for (int role = 0; role < 2; role++) if (!Rider(role).IsNone() && Age("beat" + role) > 3f) zdo.Set("rider" + role, ZDOID.None);
            bool ridden = !Rider(0).IsNone(), airborne = !Marine && !Grounded; var command = Command;
            // Descending on the ground does nothing, so it is no input.
            if (!airborne) command.y = Mathf.Max(command.y, 0f);
            // The boat burns only when the drive takes power: not for Run alone, nor for steering at rest.
            bool wanted = ridden && (drive != null ? SpeedboatDrive.WantsPower(command, Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up).magnitude) : command != Vector3.zero || airborne); float left = zdo.GetFloat("fuel"); string item = ItemName(fuel ?? "Coal");
            // The next Coal is taken from the hopper only when the last one has burnt out.
            if (wanted && left <= 0f && hopper && hopper.GetInventory().CountItems(item) > 0) { hopper.GetInventory().RemoveItem(item, 1); left = BurnSeconds; }
            bool burning = wanted && left > 0f;
            zdo.Set("fuel", burning ? Mathf.Max(0f, left - dt) : left); zdo.Set("burning", burning);
            if (drive == null) { Fly(burning, command, airborne, dt); return; }
            drive.Move(body, ridden, drive.Float(body, dt), burning, command, dt);
            if (impact) impact.Track(Rider(0), body.linearVelocity);
        }

        /// <summary>Burning: x turns, z drives along the heading, y climbs or descends. Unpowered it slows, sinks and lands.</summary>
        void Fly(bool burning, Vector3 command, bool airborne, float dt)
        {
            var target = burning ? transform.forward * (Mathf.Clamp(command.z, -1f, 1f) * Cruise) + Vector3.up * (Mathf.Clamp(command.y, -1f, 1f) * Climb)
                : Vector3.down * (airborne ? Sink : 0f);
            var velocity = Vector3.MoveTowards(body.linearVelocity, target, Accel * dt);
            // Never below the ground: the last step down ends on it.
            velocity.y = Mathf.Max(velocity.y, (Ground - transform.position.y) / dt);
            body.linearVelocity = velocity; body.angularVelocity = Vector3.up * (burning ? Mathf.Clamp(command.x, -1f, 1f) * TurnRate : 0f);
        }

        /// <summary>What every peer shows: rotor and propeller spin, the burn object and the motor follow burning.</summary>
        void Update()
        {
            if (!Valid) return;
            bool burning = IsBurning; float dt = Time.deltaTime;
            if (burning && rotor) rotor.localRotation *= Quaternion.AngleAxis(900f * dt, Vector3.up);
            if (burning && propeller) propeller.localRotation *= Quaternion.AngleAxis(1400f * dt, Vector3.forward);
            if (burn) burn.SetActive(burning);
            if (lamp) lamp.SetActive(burning);
            if (!motor) return;
            if (burning != motor.isPlaying) { if (burning) motor.Play(); else motor.Stop(); }
            // Louder and higher as the throttle opens, full at the full-power speed.
            float throttle = Mathf.Abs(SpeedboatDrive.Throttle(Command)) / SpeedboatDrive.FullSpeed;
            motor.volume = burning ? 0.3f + 0.7f * throttle : 0f; motor.pitch = 0.75f + 0.5f * throttle;
        }
    }
}
