/*
 * A mounted gun that keeps its gunner and loaded rounds in the network object's user and rounds
 * values; the aim angles and the reload timer live only on this instance. Using the slot turns one
 * feed item from the player's inventory into a round. Using the grips seats the player and makes
 * the gun the player's doodad controller, whose ApplyControlls turns the swivel and barrel toward
 * the look direction and fires while Attack is held. A shot spends a round, sets the next ready
 * time and hands the muzzle to ShotPresentation, which flies a copy of the model as a Flight.
 * BoltDraw reads Drawn every frame to show or hide bolt parts.
 */
using System.Linq;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    /// <summary>A mounted gun on the piece's root: manned at the grips, loaded at the slot, aimed with the look direction.</summary>
    public sealed class Gun : MonoBehaviour, Hoverable, Interactable, IDoodadController
    {
        public string m_prefab; public Transform m_swivel;
        /// <summary>
        /// Serialized so the values Configure sets travel with the object when it is instantiated.
        /// </summary>
        [SerializeField] Transform m_barrel, m_muzzle, m_seat, m_grips, m_slot; [SerializeField] string m_feed;
        [SerializeField] TraverseSpec m_traverse; [SerializeField] FireSpec m_fire; [SerializeField] HitData.DamageTypes m_round; [SerializeField] GunSounds m_sounds;
        /// <summary>
        /// m_ready is the time from which the next shot is allowed. It starts at 0, so the first
        /// loaded shot needs no wait.
        /// </summary>
        ZNetView m_nview; float m_yaw, m_pitch, m_ready;
        /// <summary>
        /// 0 means nobody mans the gun, and an invalid view also reads as 0.
        /// </summary>
        public long User => IsValid() ? m_nview.GetZDO().GetLong("user") : 0L;
        int Rounds => m_nview.GetZDO().GetInt("rounds");
        /// <summary>A round lies drawn: one is loaded and the interval since the last shot has passed.</summary>
        internal bool Drawn => IsValid() && Rounds > 0 && Time.time >= m_ready;
        internal void Configure(MountedGun spec, GunBuilder builder)
        {
            m_prefab = spec.Prefab; m_swivel = builder.Swivel; m_barrel = builder.Barrel; m_muzzle = builder.Muzzle; m_seat = builder.Seat; m_grips = builder.Grips; m_slot = builder.Slot;
            m_traverse = spec.Traverse; m_fire = spec.Fire; m_round = spec.Round; m_feed = spec.Feed; m_sounds = spec.Sounds;
        }
        void Awake() => m_nview = GetComponent<ZNetView>();
        public string GetHoverName() => "Polybolos";
        public string GetHoverText()
        {
            var at = Player.m_localPlayer ? Player.m_localPlayer.GetHoverObject() : null;
            if (!IsValid() || !at) return "";
            string Use(string act) => Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] " + act);
            if (at == m_slot.gameObject) return $"Polybolos: {Rounds} loaded" + Use("Load " + m_feed);
            // At the grips, an unmanned gun offers Man, one manned by the local player offers
            // Leave, and one manned by another player shows Manned with no key.
            return at != m_grips.gameObject ? "" : "Polybolos" + (User == 0L ? Use("Man") : User == Player.m_localPlayer.GetPlayerID() ? Use("Leave") : "\nManned");
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !IsValid() || user is not Player player) return false;
            var at = player.GetHoverObject();
            if (at == m_slot.gameObject)
            {
                var feed = Gyrocopter.ItemName(m_feed);
                if (player.GetInventory().CountItems(feed) == 0) { player.Message(MessageHud.MessageType.Center, $"No {m_feed} to load."); return false; }
                // One item becomes one round, and the count has no upper limit here.
                player.GetInventory().RemoveItem(feed, 1); m_nview.GetZDO().Set("rounds", Rounds + 1);
                NativeAudio.Cue(m_sounds.Load, m_slot.position, 1f); return true;
            }
            if (at != m_grips.gameObject) return false;
            if (player.GetDoodadController() == (IDoodadController)this) { player.StopDoodadControl(); return true; }
            // The gunner's own id passes, so a player who lost the gun without leaving it can man it again.
            if (User != 0L && User != player.GetPlayerID() || player.IsAttached()) return false;
            m_nview.GetZDO().Set("user", player.GetPlayerID());
            player.AttachStart(m_seat, gameObject, true, false, true, "attach_chair", new Vector3(-1.13f, 0.22f, 0f));
            player.StartDoodadControl(this);
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("Look to aim, $KEY_Attack to fire, $KEY_Use at the grips to leave."));
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public void OnUseStop(Player player)
        {
            // The user is cleared only when it is this player, so another gunner's claim stays.
            // The player is detached only from this gun's seat.
            if (User == player.GetPlayerID()) m_nview.GetZDO().Set("user", 0L);
            if (player.GetAttachPoint() == m_seat) player.AttachStop();
        }
        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        {
            if (!IsValid()) return;
            // The look direction is taken into the gun's own frame, so the limits hold however the
            // piece is turned. turn caps the change of both angles this frame: Speed 60 over a
            // 0.02 s frame allows 1.2 degrees.
            var aim = transform.InverseTransformDirection(lookDir); float turn = m_traverse.Speed * Time.deltaTime;
            // Yaw is the bearing in that frame: an aim along local +x gives atan2(1, 0) = 90,
            // which is then clamped to ±Side.
            m_yaw = Mathf.MoveTowards(m_yaw, Mathf.Clamp(Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg, -m_traverse.Side, m_traverse.Side), turn);
            // Pitch is the elevation above the local horizontal: an aim of (0, 1, 1) gives 45,
            // clamped to the range -Down to Up.
            m_pitch = Mathf.MoveTowards(m_pitch, Mathf.Clamp(Mathf.Atan2(aim.y, new Vector2(aim.x, aim.z).magnitude) * Mathf.Rad2Deg, -m_traverse.Down, m_traverse.Up), turn);
            // The barrel hangs off the root, not the swivel, so it carries the yaw as well as the pitch.
            m_swivel.localRotation = Quaternion.Euler(0f, m_yaw, 0f); m_barrel.localRotation = Quaternion.Euler(-m_pitch, m_yaw, 0f);
            // Firing is tested after aiming, so the gun keeps turning while input is blocked,
            // while it is empty and while it is waiting for its interval.
            if (!ZInput.GetButton("Attack") || VehicleUse.InputBlocked() || !Drawn) return;
            // The round is spent and the timer set before launch, so Drawn turns false at once and
            // the bolts swap. With Interval 2, the next shot comes no sooner than 2 s later.
            m_nview.GetZDO().Set("rounds", Rounds - 1); m_ready = Time.time + m_fire.Interval;
            // The attacker given to the shot is the local player, not the user stored on the
            // network object.
            GetComponent<ShotPresentation>().Launch(m_muzzle, m_fire.Speed, m_round, Player.m_localPlayer);
            NativeAudio.Cue(m_sounds.Fire, m_muzzle.position, 1f);
        }
        public Component GetControlledComponent() => this; public Vector3 GetPosition() => transform.position; public bool IsValid() => this && m_nview && m_nview.IsValid();
    }

    /// <summary>Shows the bolt part at its scale while the gun's drawn state equals <c>loaded</c>, and hides it (scale zero) otherwise.</summary>
    internal sealed class BoltDraw : MonoBehaviour
    {
        [SerializeField] Gun gun; [SerializeField] Transform bolt; [SerializeField] float scale; [SerializeField] bool loaded;
        internal static void Add(GunBuilder builder, Transform bolt, float scale, bool loaded)
        { var draw = builder.Root.gameObject.AddComponent<BoltDraw>(); draw.gun = builder.Root.GetComponent<Gun>(); draw.bolt = bolt; draw.scale = scale; draw.loaded = loaded; }
        /// <summary>
        /// Runs every LateUpdate. A zero scale hides the part without deactivating it, so a part
        /// set for loaded and one set for unloaded swap places as Drawn changes.
        /// </summary>
        void LateUpdate() => bolt.localScale = Vector3.one * (gun.Drawn == loaded ? scale : 0f);
    }

    /// <summary>What a gun's shot looks like: a copy of the model that flies from the muzzle under gravity and hits the
    /// first solid thing on its path outside the gun's craft, damaging it if it can be damaged, then is gone.</summary>
    internal sealed class ShotPresentation : MonoBehaviour
    {
        [SerializeField] Transform model; [SerializeField] Vector3 scale;
        internal static void SetModel(Transform root, Transform model)
        { var shot = root.gameObject.AddComponent<ShotPresentation>(); shot.model = model; shot.scale = model.lossyScale; }
        internal void Launch(Transform muzzle, float speed, HitData.DamageTypes round, Character gunner)
        {
            var shot = Instantiate(model.gameObject, muzzle.position, muzzle.rotation).AddComponent<Flight>();
            // craft is the transform that holds this component. Shots pass through anything whose
            // root is that transform, and each shot is removed 3 s after launch.
            shot.transform.localScale = scale; shot.velocity = muzzle.forward * speed; shot.round = round; shot.gunner = gunner; shot.craft = transform; shot.end = Time.time + 3f;
        }

        sealed class Flight : MonoBehaviour
        {
            internal Vector3 velocity; internal HitData.DamageTypes round; internal Character gunner; internal Transform craft; internal float end;
            void FixedUpdate()
            {
                // Gravity is added before the step is taken. With gravity -9.81 and a 0.02 s step,
                // a shot moving 40 forward advances 0.8 and drops about 0.004.
                var from = transform.position; velocity += Physics.gravity * Time.deltaTime; var step = velocity * Time.deltaTime;
                // RaycastAll gives its hits in no set order, so they are sorted by distance. The
                // nearest hit that counts stops the shot, whether or not that hit takes damage.
                foreach (var hit in Physics.RaycastAll(from, step, step.magnitude).OrderBy(hit => hit.distance))
                {
                    if (hit.collider.isTrigger || hit.transform.root == craft) continue;
                    if (hit.collider.GetComponentInParent<IDestructible>() is { } target)
                    { var damage = new HitData { m_damage = round, m_point = hit.point, m_dir = step.normalized }; damage.SetAttacker(gunner); target.Damage(damage); }
                    Destroy(gameObject); return;
                }
                transform.position = from + step; transform.rotation = Quaternion.LookRotation(velocity);
                if (Time.time > end || transform.position.y < ZoneSystem.instance.GetGroundHeight(transform.position)) Destroy(gameObject);
            }
        }
    }
}
