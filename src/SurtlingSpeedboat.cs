/*
 * Registers a two-seat boat as a mounted gun that takes its icon, tints, firing, rounds, feed and
 * sounds from the polybolos entry. Register passes three callbacks to Guns. BuildTurret lays out
 * the gun's swivel, barrel, muzzle, seat, grips, slot and deck solids. FitBoat turns the prefab
 * into a dynamic water piece steered through a Gyrocopter controller, with a helm station, a
 * one-slot coal hopper, an engine burn object and optional motor audio. SurtlingSpeedboatArt.Build
 * adds the visible hull and fittings, and SpeedboatHelmWheel turns the wheel each frame to follow
 * the controller's Rudder value.
 */
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal static class SurtlingSpeedboat
    {
        /// <summary>
        /// Used as both the prefab name and the keys, and FitBoat compares gun.m_prefab against it
        /// to pick out this boat.
        /// </summary>
        internal const string Prefab = "solrenia_surtling_speedboat";

        internal static void Register(IModHost host, MountedGun polybolos)
        {
            // Carriage is null because the hull itself carries the gun, and Cost is a delegate, so
            // the recipe string is only produced when it is asked for.
            Guns.Register(host, new MountedGun
            {
                Prefab = Prefab, Keys = Prefab, Name = "Surtling Speedboat",
                Description = "Two-seat patrol boat with a bow-mounted Polybolos. Add Coal to the " +
                    "engine hopper and steer from the helm.",
                Icon = polybolos.Icon, Category = Piece.PieceCategory.Crafting, Station = "forge",
                Cost = () => "FineWood:32,Bronze:14,BronzeNails:24,SurtlingCore:4,LeatherScraps:6",
                Health = 750f, Tints = polybolos.Tints, Carriage = null,
                Build = BuildTurret, ConfigurePrefab = (cart, boat) => FitBoat(host, cart, boat),
                BuildArt = SurtlingSpeedboatArt.Build,
                Traverse = new TraverseSpec { Up = 24f, Down = 9f, Side = 57f, Speed = 115f },
                Fire = polybolos.Fire, Round = polybolos.Round, Feed = polybolos.Feed, Sounds = polybolos.Sounds
            });
        }

        private static void BuildTurret(GunBuilder builder)
        {
            var root = builder.Root;
            // Scales both the centre and the size component-wise by the hull scale, so the deck
            // solids line up with the scaled visual hull that Build creates.
            void AddDeck(Vector3 center, Vector3 size) =>
                builder.Solid(root, Vector3.Scale(center, SpeedboatHullGeometry.Scale),
                    Vector3.Scale(size, SpeedboatHullGeometry.Scale), Quaternion.identity);

            // Swivel and barrel both start at this one mount point on the root; the muzzle,
            // polybolos model and bolt are placed relative to the barrel, so they follow its aim.
            Vector3 mount = SpeedboatHullGeometry.Position(0f, 1.08f, 1.08f);
            builder.Swivel = builder.Point(root, "swivel", mount);
            builder.Barrel = builder.Point(root, "barrel", mount);
            // The 0.63 factor is repeated for the bolt and for BoltDraw, and the three must stay
            // equal for the bolt to sit in the weapon model.
            builder.Part(builder.Barrel, "polybolos", Vector3.zero, Quaternion.identity).localScale =
                Vector3.one * 0.63f;
            var bolt = builder.Part(builder.Barrel, "poly-bolt", Vector3.down * 0.05f,
                Quaternion.identity);
            bolt.localScale = Vector3.one * 0.63f;
            ArtMaterials.Apply(builder.Host, bolt);
            // The bolt is drawn as loaded from the start, and the same transform is then handed to
            // ShotPresentation as the shot model for this root.
            BoltDraw.Add(builder, bolt, 0.63f, loaded: true);
            ShotPresentation.SetModel(root, bolt);
            builder.Muzzle = builder.Point(builder.Barrel, "muzzle", new Vector3(0f, 0.127f, 0.735f));
            builder.Seat = builder.Point(root, "seat", SpeedboatHullGeometry.Position(0f, 0.43f, 0.42f));
            // Grips sit on the left (negative x) and the slot on the right, both near the mount
            // height.
            builder.GripsAt(root, SpeedboatHullGeometry.Position(-0.49f, 1.06f, 0.74f),
                new Vector3(0.62f, 0.67f, 0.7f));
            builder.SlotAt(root, SpeedboatHullGeometry.Position(0.52f, 1.01f, 1.16f),
                new Vector3(0.43f, 0.61f, 0.55f));
            // The three deck solids step up and narrow toward the bow: 1.62 wide at z −0.46, 1.05
            // wide at z 1.35, then 0.51 wide at z 1.92, all before scaling.
            AddDeck(new Vector3(0f, 0.11f, -0.46f), new Vector3(1.62f, 0.59f, 3.04f));
            AddDeck(new Vector3(0f, 0.23f, 1.35f), new Vector3(1.05f, 0.57f, 0.99f));
            AddDeck(new Vector3(0f, 0.36f, 1.92f), new Vector3(0.51f, 0.52f, 0.24f));
        }

        private static void FitBoat(IModHost assets, GameObject cart, GameObject boat)
        {
            var gun = boat?.GetComponent<Gun>();
            // ConfigurePrefab may be handed any gun, so only this boat's prefab is changed. A null
            // prefab also returns here.
            if (gun == null || gun.m_prefab != Prefab) return;
            // Marks the piece as one that is placed on water.
            boat.GetComponent<Piece>().m_waterPiece = true;
            var body = boat.GetComponent<Rigidbody>();
            // A non-kinematic body with gravity is needed because the boat is moved by physics,
            // not by a cart's wheels. The centre of mass sits 0.28 below and 0.17 behind the
            // origin.
            body.isKinematic = false; body.useGravity = true; body.mass = 640f;
            body.centerOfMass = new Vector3(0f, -0.28f, -0.17f); body.angularDamping = 0.05f;
            // Caps how fast overlaps push the hull apart, and speculative continuous detection is
            // used so contacts are still found while the boat moves fast.
            body.maxDepenetrationVelocity = 2f;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            // The network object type is copied from the cart only when it has a ZNetView;
            // otherwise the boat keeps its own.
            var sourceView = cart?.GetComponent<ZNetView>();
            if (sourceView != null) boat.GetComponent<ZNetView>().m_type = sourceView.m_type;
            // As on the gyrocopter, the moving hull's position and velocity go to the ZDO, so it is saved and seen where it sails.
            boat.AddComponent<ZSyncTransform>().m_syncBodyVelocity = true;
            boat.AddComponent<CarriageLoading>();
            var root = boat.transform;
            // One Gyrocopter component drives the boat; the helm station, hopper, burn object and
            // motor audio added below are all handed to it.
            var controller = boat.AddComponent<Gyrocopter>();
            boat.AddComponent<SpeedboatImpact>();
            // The helm gets a trigger box so players can interact with it, while the separate
            // attach point sets where the steering player is placed.
            var helm = WagonModel.Child(root, "Speedboat helm",
                SpeedboatHullGeometry.Position(-0.43f, 0.97f, -0.73f));
            var helmHit = helm.gameObject.AddComponent<BoxCollider>();
            helmHit.isTrigger = true; helmHit.size = new Vector3(0.58f, 0.68f, 0.73f);
            var attach = WagonModel.Child(root, "Gunnr speedboat helm attach",
                SpeedboatHullGeometry.Position(0f, 0.57f, -0.77f));
            var station = helm.gameObject.AddComponent<GyrocopterStation>();
            station.Configure(controller, 0, attach);
            var coal = WagonModel.Child(root, "Speedboat coal hatch",
                SpeedboatHullGeometry.Position(0.63f, 0.86f, -1.57f));
            var fuelHit = coal.gameObject.AddComponent<BoxCollider>();
            fuelHit.isTrigger = true; fuelHit.size = new Vector3(0.51f, 0.51f, 0.72f);
            // A 1×1 container holds the coal. The root override ties it to the boat's ZNetView
            // instead of a view of its own, and guard stone checking is switched on for it.
            var hopper = coal.gameObject.AddComponent<Container>();
            hopper.m_name = "Speedboat Coal Hopper";
            hopper.m_rootObjectOverride = boat.GetComponent<ZNetView>();
            hopper.m_width = 1; hopper.m_height = 1; hopper.m_checkGuardStone = true;
            // Background art, open and close effects and the destroyed-loot prefab are copied from
            // the cart's wagon container only when one exists; otherwise the Container defaults
            // stay.
            var sourceContainer = cart?.GetComponent<Vagon>()?.m_container;
            if (sourceContainer != null)
            {
                hopper.m_bkg = sourceContainer.m_bkg;
                hopper.m_openEffects = sourceContainer.m_openEffects;
                hopper.m_closeEffects = sourceContainer.m_closeEffects;
                hopper.m_destroyedLootPrefab = sourceContainer.m_destroyedLootPrefab;
            }
            // One point is shared by the burn object and the motor audio, so sound comes from
            // where the flame shows.
            var burnPoint = SpeedboatHullGeometry.Position(0f, 0.72f, -1.73f);
            var burn = WagonModel.Child(root, "Speedboat engine burn", burnPoint).gameObject;
            // The burn object starts inactive and is then handed to the controller. No separate
            // fuel or light object is given, and control is limited to surface players.
            burn.SetActive(false);
            controller.Configure(station, fuel: null, hopper: hopper, light: null, burn: burn,
                restrictToSurfacePlayers: true);

            // Audio is optional: without the engine clip the method ends here, and SetMotorAudio
            // is never called.
            if (!assets.HasAsset("sounds/surtling-engine.wav")) return;
            var motor = WagonModel.Child(root, "Surtling motor audio", burnPoint);
            var source = motor.gameObject.AddComponent<AudioSource>();
            source.clip = Files.Sound(assets, "surtling-engine");
            // Takes the mixer group from the cart container's first AudioSource, including
            // inactive ones; when there is no such source the group stays null.
            source.outputAudioMixerGroup = sourceContainer
                ?.GetComponentInChildren<AudioSource>(true)?.outputAudioMixerGroup;
            source.loop = true; source.playOnAwake = false; source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 2.4f; source.maxDistance = 27f;
            // The source starts silent, loops and does not play on awake, so it only makes sound
            // once the controller raises its volume.
            source.volume = 0f; source.pitch = 0.75f;
            controller.SetMotorAudio(source);
        }
    }

    internal static class SurtlingSpeedboatArt
    {
        /// <summary>
        /// Firebox anchors both the coal box trim and the furnace, which is set 0.09 left and 0.035
        /// lower than it.
        /// </summary>
        private static readonly Vector3 Firebox = SpeedboatHullGeometry.Position(0f, 0.475f, -1.69f);

        /// <summary>
        /// Maps a hull section tuple to a point, with Item1 as z, Item2 as half-width mirrored by
        /// side, and Item3 as height. For example, (2, 0.6, 0.5, …) on side −1 gives (−0.6, 0.5,
        /// 2).
        /// </summary>
        private static Vector3 Point((float, float, float, float, float) station, int side) =>
            new Vector3(side * station.Item2, station.Item3, station.Item1);

        internal static void Build(ObjectDB db, Gun gun)
        {
            var root = gun.transform;
            var hull = WagonModel.Child(root, "Speedboat wooden hull", Vector3.zero);
            hull.localScale = SpeedboatHullGeometry.Scale;
            CreateHull(db, hull);
            var sections = SpeedboatHullGeometry.Sections;
            // This model is parented to the scaled hull, so its coordinates are in unscaled hull
            // space, like the numbers given to Position and AddDeck.
            var visual = new WagonModel(db, hull);
            for (var side = -1; side <= 1; side += 2)
            {
                // Joins each pair of neighbouring sections with a gunwale beam. The last span
                // stops at 76% of its length, so a span from z 0 to z 1 ends at z 0.76.
                for (var row = 0; row < sections.Length - 1; row++)
                {
                    var bow = sections[row]; var stern = sections[row + 1];
                    var fore = Point(bow, side); var aft = Point(stern, side);
                    if (row == sections.Length - 2)
                        aft = Vector3.Lerp(fore, aft, 0.76f);
                    visual.Beam("finewood", fore, aft, 0.10f, 0.085f);
                }
                // Rivets go only on the inner sections, skipping the first and last, and sit 0.045
                // above the rail line.
                for (var row = 1; row < sections.Length - 1; row++)
                {
                    var rivet = Point(sections[row], side);
                    visual.Cylinder("bronze", rivet.x, rivet.y + 0.045f, rivet.z, 0.031f, 0.02f);
                }
                visual.Box("rawwood", side * 0.64f, 0.454f, -0.24f, 0.22f, 0.14f, 1.32f);
                visual.Beam("bronze", new Vector3(side * 0.49f, 0.548f, 1.09f),
                    new Vector3(side * 0.49f, 0.596f, 1.50f), 0.13f, 0.04f);
            }
            visual.Box("rawwood", 0f, 0.496f, -2.133f, 1.4f, 0.10f, 0.104f);
            visual.Beam("bronze", new Vector3(0f, 0.848f, 2.35f), new Vector3(0f, 0.881f, 2.48f),
                0.11f, 0.049f);
            visual.Box("finewood", 0f, 0.57f, -0.63f, 0.55f, 0.37f, 0.31f);
            visual.Box("leather", 0f, 0.789f, -0.63f, 0.59f, 0.075f, 0.42f);

            visual.Box("finewood", 0f, 0.97f, -0.84f, 0.64f, 0.31f, 0.09f, new Vector3(-11f, 0f, 0f));
            visual.Box("wood", 0f, 0.64f, -0.24f, 0.27f, 0.49f, 0.25f);
            visual.Box("bronze", 0f, 0.913f, -0.19f, 0.41f, 0.067f, 0.142f, new Vector3(12f, 0f, 0f));
            visual.Commit();
            // The helm, coal box, furnace and drive are built on the unscaled root instead of the
            // hull, so their positions go through Position or Firebox.
            BuildHelm(db, root);

            var box = WagonModel.Child(root, "Coal box trim", Firebox);
            var storage = new WagonModel(db, box);
            storage.Box("finewood", 0.51f, 0.13f, 0.055f, 0.27f, 0.31f, 0.56f);
            storage.Box("bronze", 0.51f, 0.285f, 0.051f, 0.30f, 0.057f, 0.57f);
            storage.Box("iron", 0.51f, 0.318f, 0.09f, 0.13f, 0.045f, 0.06f);
            storage.Commit();
            // The furnace is given the hopper Container and Gyrocopter found on this root, which
            // FitBoat adds; the 0.78 value is passed through as given.
            SurtlingFurnace.Fit(root, Firebox + new Vector3(-0.09f, -0.035f, 0f), 0.78f,
                root.GetComponentInChildren<Container>(true), root.GetComponent<Gyrocopter>(), false, db);

            var motor = WagonModel.Child(root, "Transom drive bracket",
                SpeedboatHullGeometry.Position(0f, 0.225f, -2.18f));
            var engine = new WagonModel(db, motor);
            engine.Box("iron", 0f, 0.016f, -0.012f, 0.48f, 0.31f, 0.115f);
            // Drive cylinders are rotated 90° about x so that they run along the boat's length,
            // stepping aft from z −0.067 to −0.318.
            engine.Cylinder("bronze", 0f, 0f, -0.067f, 0.177f, 0.095f, new Vector3(90f, 0f, 0f));
            engine.Cylinder("iron", 0f, 0f, -0.178f, 0.126f, 0.224f, new Vector3(90f, 0f, 0f));
            engine.Cylinder("bronze", 0f, 0f, -0.273f, 0.151f, 0.085f, new Vector3(90f, 0f, 0f));
            engine.Cylinder("dark", 0f, 0f, -0.318f, 0.098f, 0.045f, new Vector3(90f, 0f, 0f));
            engine.Commit();
            // The turret bucket is hung on the gun's swivel, so the gun's swivel must already be
            // set when Build runs.
            BuildBucket(db, gun.m_swivel);
        }

        private static void BuildHelm(ObjectDB db, Transform root)
        {
            var wheel = WagonModel.Child(root, "Helm wheel", SpeedboatHullGeometry.Position(0f, 0.99f, -0.27f));
            // The 72° tilt is set before SpeedboatHelmWheel is added, because its Awake stores
            // this rotation as the base that steering turns from.
            wheel.localRotation = Quaternion.Euler(72f, 0f, 0f);
            var wheelModel = new WagonModel(db, wheel);
            wheelModel.Cylinder("bronze", 0f, 0f, 0f, 0.072f, 0.064f);
            // Eight spokes sit 45° apart. Each one gets a grip box at radius 0.138 and a beam from
            // 0.053 to 0.145; spoke 2 (90°) puts its grip at (0.138, 0, 0).
            for (var spoke = 0; spoke < 8; spoke++)
            {
                var angle = spoke * 45f;
                var radial = Quaternion.Euler(0f, angle, 0f);
                var tip = radial * Vector3.forward * 0.138f;
                wheelModel.Box("iron", tip.x, 0f, tip.z, 0.104f, 0.043f, 0.037f,
                    new Vector3(0f, angle, 0f));
                wheelModel.Beam("iron", radial * Vector3.forward * 0.053f, radial * Vector3.forward * 0.145f,
                    0.024f, 0.033f);
            }
            wheelModel.Commit();
            wheel.gameObject.AddComponent<SpeedboatHelmWheel>();
        }

        private static void BuildBucket(ObjectDB db, Transform swivel)
        {
            // The fixed ring hangs off the swivel's parent at the swivel's x and z with y at 0, so
            // it stays still while the ring built on the swivel turns with the gun.
            var fixedRing = WagonModel.Child(swivel.parent, "Fixed turret ring",
                new Vector3(swivel.localPosition.x, 0f, swivel.localPosition.z));
            var bench = new WagonModel(db, fixedRing);
            bench.Cylinder("rawwood", 0f, 0.493f, 0f, 0.47f, 0.25f);
            bench.Cylinder("bronze", 0f, 0.616f, 0f, 0.415f, 0.035f);
            bench.Commit();
            var ring = new WagonModel(db, swivel);
            ring.Cylinder("iron", 0f, -0.410f, 0f, 0.370f, 0.150f);
            ring.Cylinder("rawwood", 0f, -0.310f, 0f, 0.480f, 0.120f);
            ring.Cylinder("bronze", 0f, -0.240f, 0f, 0.490f, 0.036f);
            // Nine slats run from −100° to +100° in 25° steps, leaving the rear open. Even slats
            // (−4, −2, 0, 2, 4) use finewood and get an iron stud.
            for (var slat = -4; slat <= 4; slat++)
            {
                var angle = slat * 25f;
                var direction = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * 0.510f;
                ring.Box(slat % 2 == 0 ? "finewood" : "wood", direction.x, -0.056f, direction.z,
                    0.235f, 0.410f, 0.058f, new Vector3(-7f, angle, 0f));
                ring.Box("iron", direction.x, -0.238f, direction.z, 0.235f, 0.074f, 0.075f,
                    new Vector3(0f, angle, 0f));
                ring.Box("bronze", direction.x, 0.150f, direction.z, 0.233f, 0.051f, 0.081f,
                    new Vector3(0f, angle, 0f));
                if (slat % 2 == 0)
                    ring.Cylinder("iron", direction.x, 0.190f, direction.z, 0.018f, 0.036f);
            }
            ring.Commit();
        }

        private static void CreateHull(ObjectDB db, Transform parent)
        {
            // Collects triangles per material name, so each material becomes one mesh and one
            // renderer.
            var surfaces = new System.Collections.Generic.Dictionary<string,
                (System.Collections.Generic.List<Vector3> vertices, System.Collections.Generic.List<Vector2> uv)>();
            void Surface(string material, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                // Splits the quad a-b-c-d into triangles a-b-c and a-c-d, with corner UVs spanning
                // 0 to 1.
                Tri(material, a, Vector2.zero, b, Vector2.right, c, Vector2.one);
                Tri(material, a, Vector2.zero, c, Vector2.one, d, Vector2.up);
            }
            void Tri(string material, Vector3 a, Vector2 aUv, Vector3 b, Vector2 bUv,
                Vector3 c, Vector2 cUv)
            {
                // The tuple holds references to the lists, so adding through the local copy fills
                // the lists stored in the dictionary.
                if (!surfaces.TryGetValue(material, out var surface))
                    surfaces.Add(material, surface = (new System.Collections.Generic.List<Vector3>(),
                        new System.Collections.Generic.List<Vector2>()));
                surface.vertices.Add(a); surface.vertices.Add(b); surface.vertices.Add(c);
                surface.uv.Add(aUv); surface.uv.Add(bUv); surface.uv.Add(cUv);
            }
            // Quads from SpeedboatHullGeometry.Build go through Surface, while loose triangles are
            // put in rawwood with UVs projected by UV.
            SpeedboatHullGeometry.Build(Surface, (a, b, c) =>
                Tri("rawwood", a, UV(a), b, UV(b), c, UV(c)));
            foreach (var source in surfaces)
            {
                (Material native, Rect rect) = ItemModel.NativeSurface(db, source.Key);
                var (vertices, uv) = source.Value;
                // Every triangle keeps its own three vertices and the indices are just 0 to n−1,
                // so RecalculateNormals gives flat, faceted shading.
                var indices = new int[vertices.Count];
                for (var i = 0; i < vertices.Count; i++)
                {
                    // Maps each 0–1 UV into the material's atlas rect; with min (0.5, 0.25) and
                    // size (0.25, 0.25), UV (1, 1) becomes (0.75, 0.5).
                    uv[i] = rect.min + Vector2.Scale(uv[i], rect.size);
                    indices[i] = i;
                }
                var shell = WagonModel.Child(parent, "Closed clinker hull " + source.Key, Vector3.zero).gameObject;
                var mesh = new Mesh { name = "Speedboat " + source.Key };
                mesh.SetVertices(vertices); mesh.SetUVs(0, uv);
                mesh.SetTriangles(indices, 0); mesh.RecalculateNormals(); mesh.RecalculateTangents();
                shell.AddComponent<MeshFilter>().sharedMesh = mesh;
                shell.AddComponent<MeshRenderer>().sharedMaterial = native;
            }

            // Projects onto x and y only, ignoring z: x from −0.72 to 0.72 and y from −0.24 to
            // 0.85 map to 0–1, so x = 0 gives u = 0.5.
            Vector2 UV(Vector3 point) => new Vector2((point.x + 0.72f) / 1.44f, (point.y + 0.24f) / 1.09f);
        }
    }

    internal sealed class SpeedboatHelmWheel : MonoBehaviour
    {
        private Gyrocopter craft;
        private Quaternion mount;
        private float direction;
        /// <summary>
        /// Stores the controller and the wheel's starting rotation once; without a Gyrocopter above
        /// it, LateUpdate does nothing.
        /// </summary>
        private void Awake() { craft = GetComponentInParent<Gyrocopter>(); mount = transform.localRotation; }
        private void LateUpdate()
        {
            if (craft == null) return;
            // Eases the shown value toward Rudder by at most 6 per second, which is a step of 0.1
            // at 60 frames per second.
            direction = Mathf.MoveTowards(direction, craft.Rudder, 6f * Time.deltaTime);
            // Spins the wheel about its own tilted up axis, 85° per unit of direction, so a value
            // of 1 turns it by −85° from the stored mount rotation.
            transform.localRotation = mount * Quaternion.AngleAxis(direction * -85f, Vector3.up);
        }
    }
}
