/*
 * Adds a flying craft built from stock game prefabs as a Hammer build piece, and supplies the seat
 * component that players use to ride it. Harmony postfixes on ObjectDB and ZNetScene startup call
 * Register, which builds the prefab once and then makes sure it is in the Hammer's piece list and
 * the scene's prefab table. GyrocopterStation handles each seat. Interact asks the craft for a
 * seat, the craft answers through Boarded, and Update then sends heartbeats until the rider
 * leaves. Harmony prefixes on Player and Container route movement keys to the craft, refuse exits
 * and piece removal while airborne or occupied, and keep the coal hopper shut unless the craft
 * reports CanFuel.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal static class GyrocopterAssets
    {
        /// <summary>
        /// Used as the root object's name, which Register compares against the scene's prefab
        /// table, and as the key for the piece icon.
        /// </summary>
        internal const string PrefabId = "solrenia_surtling_gyrocopter";
        internal const string DisplayName = "Surtling Gyrocopter";
        /// <summary>
        /// Cached template shared by every Register call. Build runs only while this is null by
        /// Unity's check, so it normally runs once per process.
        /// </summary>
        static GameObject prefab;
        static IModHost host;

        /// <summary>
        /// Each entry becomes a recoverable build requirement. Register does not build until every
        /// item here resolves in ObjectDB.
        /// </summary>
        static readonly (string Item, int Amount)[] Recipe =
        {
            ("FineWood", 24), ("Bronze", 18), ("BronzeNails", 12), ("SurtlingCore", 6), ("LeatherScraps", 8)
        };

        /// <summary>
        /// Stores the host that Register and Build use later, so it must run before ObjectDB or
        /// ZNetScene wake up.
        /// </summary>
        internal static void Apply(string id, IModHost modHost)
        {
            host = modHost;
            var harmony = new Harmony(id);
            // Postfixes at Priority.Last run after other postfixes on the same methods, so the
            // stock Hammer and scene contents are already in place.
            void After(Type type, string target, string method) => harmony.Patch(AccessTools.Method(type, target), null,
                new HarmonyMethod(typeof(GyrocopterAssets), method) {priority = Priority.Last});
            After(typeof(ObjectDB), "Awake", nameof(Register));
            // Runs Register again after ObjectDB copies another database, so the piece is added to
            // the Hammer list that the copy produced.
            After(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB), nameof(Register));
            // ZNetScene may wake after ObjectDB. Register returns early without a scene, so this
            // retry covers that order.
            After(typeof(ZNetScene), "Awake", nameof(RegisterScene));
            GyrocopterStation.Apply(harmony);
        }

        /// <summary>
        /// Does nothing when ObjectDB has not woken yet; its own postfix will register later.
        /// </summary>
        static void RegisterScene() { if (ObjectDB.instance) Register(ObjectDB.instance); }

        /// <summary>
        /// Register is idempotent: the Contains check and the scene reference check stop
        /// duplicates, so calls from all three hooks are harmless. It exits early when the scene is
        /// missing or the Hammer has no build piece list.
        /// </summary>
        static void Register(ObjectDB __instance)
        {
            var scene = ZNetScene.instance;
            var pieces = __instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces
                ?.m_pieces;
            if (!scene || pieces == null) return;
            var cart = scene.GetPrefab("Cart");
            var kiln = scene.GetPrefab("charcoal_kiln")?.GetComponent<Smelter>();
            var forge = pieces.Find(piece => piece.name == "forge")?.GetComponent<CraftingStation>();
            // Needs the Cart, charcoal kiln, forge and every recipe item. If any is missing, the
            // prefab stays null and a later call tries again.
            if (!prefab && cart && forge && kiln && Recipe.All(cost => __instance.GetItemPrefab(cost.Item)))
                prefab = Build(__instance, cart, kiln, forge);
            if (!prefab) return;
            if (!pieces.Contains(prefab)) pieces.Add(prefab);
            // Registers the prefab when the scene has nothing, or a different object, under this
            // name.
            if (scene.GetPrefab(prefab.name) != prefab) host.AddPrefabs(scene, prefab);
        }

        /// <summary>
        /// Holder is inactive, so the template and its children do not run as live objects, and
        /// DontDestroyOnLoad keeps it across scene loads. The stock Cart supplies the network type,
        /// placement effect, wear effects and hopper UI.
        /// </summary>
        static GameObject Build(ObjectDB db, GameObject stock, Smelter kiln, CraftingStation forge)
        {
            var holder = new GameObject("Gunnr gyrocopter prefabs");
            holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder);
            var root = WagonModel.Child(holder.transform, PrefabId, Vector3.zero).gameObject;
            root.layer = LayerMask.NameToLayer("piece");
            var rigidbody = root.AddComponent<Rigidbody>();
            // Gravity is off, so the body does not fall unless code applies force. Freezing X and
            // Z rotation leaves only yaw free, capped at 3 rad/s.
            rigidbody.useGravity = false; rigidbody.mass = 125f; rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            rigidbody.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ; rigidbody.maxAngularVelocity = 3f;
            // Three local-space boxes: the main frame and two skids 1.1 m apart.
            AddChassisCollider(root.transform, "Frame collision", new Vector3(0f, 0.39f, -0.12f), new Vector3(1.11f, 0.67f, 2.70f));
            AddChassisCollider(root.transform, "Port landing skid", new Vector3(-0.55f, 0.10f, 0f), new Vector3(0.16f, 0.15f, 2.34f));
            AddChassisCollider(root.transform, "Starboard landing skid", new Vector3(0.55f, 0.10f, 0f), new Vector3(0.16f, 0.15f, 2.34f));
            // Persistent, so its network data is saved with the world; the sync type is copied
            // from the Cart.
            var net = root.AddComponent<ZNetView>(); net.m_persistent = true; net.m_type = stock.GetComponent<ZNetView>().m_type;
            // Also syncs body velocity so remote copies move smoothly between updates.
            root.AddComponent<ZSyncTransform>().m_syncBodyVelocity = true;
            var stockPiece = stock.GetComponent<Piece>();
            var piece = root.AddComponent<Piece>(); piece.m_name = DisplayName;
            piece.m_description = "A two-seat flying craft. Feed Coal into the kiln hopper and use the pilot's seat to take off.";
            piece.m_category = Piece.PieceCategory.Crafting; piece.m_craftingStation = forge;
            // Icon fallback order: the kiln's piece icon, then the Cart's.
            piece.m_icon = Files.PrefabIcon(host, PrefabId, kiln.GetComponent<Piece>()?.m_icon ?? stockPiece.m_icon);
            piece.m_groundPiece = true; piece.m_noInWater = true; piece.m_placeEffect = stockPiece.m_placeEffect;
            // GetItemPrefab is not null here because Register checked every recipe item first.
            // m_recover returns the materials on deconstruction.
            piece.m_resources = Recipe.Select(cost => new Piece.Requirement
            {m_resItem = db.GetItemPrefab(cost.Item).GetComponent<ItemDrop>(), m_amount = cost.Amount, m_recover = true}).ToArray();
            var stockWear = stock.GetComponent<WearNTear>(); var health = root.AddComponent<WearNTear>();
            // Roof and support wear stay on, but the craft supports nothing built on top of it.
            health.m_health = 650f; health.m_noRoofWear = false; health.m_noSupportWear = false; health.m_supports = false;
            if (stockWear != null)
            {
                health.m_materialType = stockWear.m_materialType; health.m_hitEffect = stockWear.m_hitEffect; health.m_destroyedEffect = stockWear.m_destroyedEffect;
            }
            var gyrocopter = root.AddComponent<Gyrocopter>();
            // Role 0 is the pilot at z 0.76 and role 1 the passenger at z -0.24; the station
            // methods branch on role 0.
            var pilot = MakeSeat(gyrocopter, 0, 0.76f); var passenger = MakeSeat(gyrocopter, 1, -0.24f);
            var hatchHolder = WagonModel.Child(root.transform, "Coal hopper hatch", new Vector3(0.51f, 0.92f, -0.99f));
            var hatch = hatchHolder.gameObject.AddComponent<BoxCollider>(); hatch.isTrigger = true; hatch.size = new Vector3(0.42f, 0.55f, 0.59f);
            var tank = hatchHolder.gameObject.AddComponent<Container>(); tank.m_name = "Gyrocopter Coal Hopper"; tank.m_width = 1; tank.m_height = 1;
            // Overriding the root view stores hopper contents on the craft's network object. The
            // Container prefixes also use this override to find the craft.
            tank.m_rootObjectOverride = root.GetComponent<ZNetView>(); tank.m_checkGuardStone = true;
            var stockTank = stock.GetComponent<Vagon>()?.m_container;
            if (stockTank != null) { tank.m_bkg = stockTank.m_bkg; tank.m_openEffects = stockTank.m_openEffects; tank.m_closeEffects = stockTank.m_closeEffects; tank.m_destroyedLootPrefab = stockTank.m_destroyedLootPrefab; }
            GyrocopterArt.Build(db, root.transform, host, tank, gyrocopter, out var propeller, out var rotor);
            gyrocopter.Configure(pilot, passenger, tank, propeller, rotor, false);
            return root;
        }

        static void AddChassisCollider(Transform root, string name, Vector3 position, Vector3 size) => WagonModel.Child(root, name, position).gameObject.AddComponent<BoxCollider>().size = size;

        /// <summary>
        /// Puts a trigger box on the port side (x -0.49) with the station on it, so interacting
        /// with the box reaches the station. The rider anchor sits on the centre line at the same
        /// z.
        /// </summary>
        static GyrocopterStation MakeSeat(Gyrocopter craft, int role, float z)
        {
            var area = WagonModel.Child(craft.transform, role == 0 ? "Pilot controls" : "Passenger steps", new Vector3(-0.49f, 0.98f, z));
            var trigger = area.gameObject.AddComponent<BoxCollider>(); trigger.isTrigger = true; trigger.size = new Vector3(0.57f, 0.76f, 0.76f);
            var anchor = WagonModel.Child(craft.transform, role == 0 ? "Gunnr gyro pilot attach" : "Gunnr gyro passenger attach", new Vector3(0f, 0.54f, z));
            var seat = area.gameObject.AddComponent<GyrocopterStation>(); seat.Configure(craft, role, anchor); return seat;
        }
    }

    /// <summary>
    /// Seat component; the craft's Marine flag switches its texts and controls to a speedboat helm.
    /// </summary>
    public sealed class GyrocopterStation : MonoBehaviour, Hoverable, Interactable, IDoodadController
    {
        [SerializeField] Gyrocopter craft; [SerializeField] Transform anchor; [SerializeField] int role;
        /// <summary>
        /// awaiting holds the deadline of a pending seat request and is 0 when none is pending.
        /// nextSend throttles input, nextPulse times heartbeats and nextExitHint throttles the
        /// refusal message.
        /// </summary>
        float awaiting, nextSend, nextPulse, nextExitHint; Player occupant; bool quitting;
        internal void Configure(Gyrocopter vehicle, int seat, Transform attachment) { craft = vehicle; role = seat; anchor = attachment; }

        public string GetHoverName() => craft.Marine ? "Speedboat helm" : role == 0 ? "Gyrocopter pilot seat" : "Gyrocopter passenger seat";
        public float GetHoverOffset() => 0.25f;
        public string GetHoverText()
        {
            if (!IsValid()) return "";
            // No boarding prompt while airborne.
            if (!craft.IsLanded) return GetHoverName();
            if (!craft.Rider(role).IsNone()) return GetHoverName() + "\nOccupied";
            return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Board");
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local, unencumbered, unattached player who is not towing and has access
            // rights can board. Time.time < awaiting blocks repeat requests during the 3 s wait.
            if (hold || !IsValid() || user is not Player player || player != Player.m_localPlayer || player.IsAttached()
                || player.IsEncumbered() || player.GetDoodadController() != null || !PrivateArea.CheckAccess(transform.position) || VehicleUse.IsTowing(player)
                || Time.time < awaiting) return false;
            awaiting = Time.time + 3f;
            craft.RequestSeat(role, player);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        /// <summary>
        /// Answer from the craft to RequestSeat. current is true only while the request is inside
        /// its 3 s window, and the window is cleared either way.
        /// </summary>
        internal void Boarded(bool granted)
        {
            var player = Player.m_localPlayer; bool current = awaiting > 0f && Time.time <= awaiting; awaiting = 0f;
            // A denial shows a message only for a request still pending.
            if (!granted) { if (current && player != null) player.Message(MessageHud.MessageType.Center, "Stop and close the coal hopper before boarding."); return; }
            // A grant that is stale, or that reaches a player already attached or more than about
            // 3.9 m away (squared 15), hands the seat back.
            if (!current || player == null || player.IsAttached() || (transform.position - player.transform.position).sqrMagnitude > 15f)
            { craft.ReleaseSeat(role); return; }
            occupant = player;
            occupant.AttachStart(anchor, craft.gameObject, true, false, true, "attach_chair", new Vector3(-1.13f, 0.22f, 0f));
            occupant.StartDoodadControl(this);
            NativeAudio.Cue("sfx_build_hammer_wood", transform.position, 0.28f);
            // Zeroed so the first input send and heartbeat go out at once.
            nextSend = nextPulse = 0f;
            occupant.Message(MessageHud.MessageType.Center, Localization.instance.Localize(
                craft.Marine ? "Move forward or back to drive and left or right to steer. Hold $KEY_Run for full power. $KEY_Jump to leave."
                : role == 0 ? "$KEY_Jump to climb, $KEY_Crouch to descend. Move to fly and steer. Land before using $KEY_Use to exit."
                : "$KEY_Use to leave after landing."));
        }
        public Component GetControlledComponent() => craft;
        public Vector3 GetPosition() => anchor.position;
        public bool IsValid() => craft != null && craft.Valid;
        /// <summary>
        /// Left empty because input arrives through the CaptureControls prefix instead.
        /// </summary>
        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) { }
        /// <summary>
        /// Called when doodad control stops. It passes the exit point to the craft, frees the seat,
        /// and detaches the player only if still on this anchor.
        /// </summary>
        public void OnUseStop(Player player)
        {
            occupant = null;
            if (IsValid()) { craft.SetExit(player, anchor); craft.ReleaseSeat(role); }
            if (player.GetAttachPoint() == anchor) { player.AttachStop(); NativeAudio.Cue("sfx_build_hammer_wood", transform.position, 0.16f); }
        }
        void Update()
        {
            // Update does nothing for a seat without a local occupant.
            if (occupant == null || !IsValid()) return;
            // Losing the anchor, dying or teleporting frees the seat and stops control here,
            // because OnUseStop may not run in those cases.
            if (occupant.GetAttachPoint() != anchor || occupant.IsDead() || occupant.IsTeleporting())
            {
                craft.ReleaseSeat(role); if (occupant.GetDoodadController() == (IDoodadController)this) occupant.StopDoodadControl(); occupant = null; return;
            }
            // Heartbeat every 0.8 s while seated.
            if (Time.time >= nextPulse) { nextPulse = Time.time + 0.8f; craft.SendHeartbeat(role); }
        }
        void OnDestroy()
        {
            var player = occupant;
            // Skips cleanup during application quit, without a scene, or when the player's network
            // view is gone, where touching the player is not possible.
            if (player == null || quitting || ZNetScene.instance == null || player.GetComponent<ZNetView>()?.IsValid() != true) return;
            occupant = null;
            if (player.GetAttachPoint() == anchor) player.AttachStop();
            if (player.GetDoodadController() == (IDoodadController)this) player.StopDoodadControl();
        }
        void OnApplicationQuit() => quitting = true;

        /// <summary>
        /// Only the pilot sends input, at most once per 0.085 s. Stick and keys are added without
        /// clamping, so holding Forward with stick y 0.3 gives z 1.3.
        /// </summary>
        void CapturePilotInput(Vector3 move, bool run)
        {
            if (role != 0 || !IsValid() || Time.time < nextSend) return;
            nextSend = Time.time + 0.085f; Vector3 command = Vector3.zero;
            if (!VehicleUse.InputBlocked())
            {
                // Boat mapping: x steers, z drives and y is 1 while run is held, which Throttle
                // reads as full power.
                if (craft.Marine) command = new Vector3(move.x, run ? 1f : 0f, move.z);
                else
                {
                    var stick = ZInput.GetJoyLeftStick();
                    command.x = stick.x + Held("Right") - Held("Left");
                    command.z = stick.y + Held("Forward") - Held("Backward");
                    command.y = Held("Jump", "JoyJump") - Held("Crouch", "JoyCrouch");
                }
            }
            // A zero command is still sent while input is blocked, so the craft receives neutral
            // controls.
            craft.SendMotion(command);
        }
        internal static void Apply(Harmony harmony)
        { void Prefix(Type type, string target, string method) => harmony.Patch(AccessTools.Method(type, target), new HarmonyMethod(typeof(GyrocopterStation), method) {priority = Priority.First});
            Prefix(typeof(Player), nameof(Player.SetControls), nameof(CaptureControls));
            Prefix(typeof(Player), nameof(Player.StopDoodadControl), nameof(ExitOnlyAtRest));
            Prefix(typeof(Player), "Interact", nameof(UseToExit));
            Prefix(typeof(Player), "CheckCanRemovePiece", nameof(ProtectOccupiedCraft));
            Prefix(typeof(Container), nameof(Container.Interact), nameof(OpenHopperOnGround));
            Prefix(typeof(Container), "RPC_RequestOpen", nameof(KeepHopperClosedWhileFlying)); }
        /// <summary>
        /// For the local player in a station, the input goes to the craft and every movement and
        /// action flag is cleared, so the character itself does not walk, attack or jump. On a
        /// boat, jump leaves the seat.
        /// </summary>
        static void CaptureControls(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            if (__instance != Player.m_localPlayer || __instance.GetDoodadController() is not GyrocopterStation station) return;
            if (station.craft.Marine && jump && !VehicleUse.InputBlocked()) __instance.StopDoodadControl();
            else station.CapturePilotInput(movedir, run);
            movedir = Vector3.zero; attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = run = autoRun = dodge = false;
        }
        /// <summary>
        /// Returning false skips StopDoodadControl. Leaving is allowed when the seat no longer
        /// applies, for death or teleport, on a boat, or when landed and not burning. Otherwise a
        /// message shows at most every 1.5 s.
        /// </summary>
        static bool ExitOnlyAtRest(Player __instance)
        {
            if (__instance.GetDoodadController() is not GyrocopterStation station || !station.IsValid() || __instance.GetAttachPoint() != station.anchor
                || __instance.IsDead() || __instance.IsTeleporting() || station.craft.Marine || (station.craft.IsLanded && !station.craft.IsBurning)) return true;
            if (Time.time >= station.nextExitHint) { station.nextExitHint = Time.time + 1.5f; __instance.Message(MessageHud.MessageType.Center, "Land the gyrocopter before getting out."); }
            return false;
        }
        /// <summary>
        /// While seated, the normal interact is always suppressed and a Use press (not hold) leaves
        /// instead.
        /// </summary>
        static bool UseToExit(Player __instance, bool hold)
        { if (__instance != Player.m_localPlayer || __instance.GetDoodadController() is not GyrocopterStation) return true; if (!hold && !VehicleUse.InputBlocked()) __instance.StopDoodadControl(); return false; }
        /// <summary>
        /// Removal goes ahead only for a landed, unoccupied craft whose Gun component, if any, has
        /// User 0. Otherwise __result false refuses it.
        /// </summary>
        static bool ProtectOccupiedCraft(Piece piece, ref bool __result)
        { if (!piece || piece.GetComponent<Gyrocopter>() is not { } craft || (!craft.Occupied && !(piece.GetComponent<Gun>() is { User: not 0L }) && craft.IsLanded)) return true; __result = false; return false; }
        /// <summary>
        /// Refuses opening the hopper unless CanFuel, showing the message on a press only.
        /// </summary>
        static bool OpenHopperOnGround(Container __instance, Humanoid character, bool hold, ref bool __result)
        { if (!__instance.m_rootObjectOverride || __instance.m_rootObjectOverride.GetComponent<Gyrocopter>() is not { } craft || craft.CanFuel) return true; if (!hold) character.Message(MessageHud.MessageType.Center, craft.Marine ? "Stop before opening the coal hopper." : "Land before opening the coal hopper."); __result = false; return false; }
        /// <summary>
        /// Runs where the open request is handled. When the craft cannot fuel, the owner replies
        /// with a false open response to the requester so it is not left waiting.
        /// </summary>
        static bool KeepHopperClosedWhileFlying(Container __instance, long uid)
        { var root = __instance.m_rootObjectOverride; if (!root || root.GetComponent<Gyrocopter>() is not { } craft || craft.CanFuel) return true; if (root.IsValid() && root.IsOwner()) root.InvokeRPC(uid, "RPC_OpenResponse", false); return false; }
        /// <summary>
        /// Returns 1 or 0 for adding into command axes. The gamepad button is checked only when pad
        /// is given.
        /// </summary>
        internal static int Held(string key, string pad = null) => ZInput.GetButton(key) || pad != null && ZInput.GetButton(pad) ? 1 : 0;
    }
}
