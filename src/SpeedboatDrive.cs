/*
 * Models a boat hull's buoyancy and handling on a Rigidbody, taking float strength, travel and
 * damping from a Ship or from defaults. Float samples the water at the centre of mass and at bow,
 * stern, port and starboard points, applies lift, vertical drag and a levelling torque, and
 * returns whether the hull is in the water. Move keeps rudder state between calls and applies
 * throttle, sideways grip and turning. The static helpers turn a command vector (x steer, y boost,
 * z drive) into target speeds.
 */
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal sealed class SpeedboatDrive
    {
        /// <summary>
        /// Speeds in m/s; TurnRate is in degrees per second and converted in TurnVelocity.
        /// </summary>
        const float CruiseSpeed = 11f;
        internal const float FullSpeed = 17f;
        const float ReverseSpeed = 4f;
        const float Acceleration = 5f;
        const float Coasting = 2.5f;
        const float TurnRate = 53f;
        const float Grip = 2.2f;
        const float ParkHold = 3f;
        const float Waterline = 0.02f;
        const float HalfBeam = 1.48f;
        const float HalfLength = 3.82f;

        public SpeedboatDrive(Ship karve)
        {
            // A null Ship falls back to force 1, travel 2 and damping 0.05.
            floatForce = karve ? karve.m_force : 1f;
            floatTravel = karve ? karve.m_forceDistance : 2f;
            waterDamping = karve ? karve.m_damping : 0.05f;
            // Cached water volume per sample point: 0 centre, 1 bow, 2 stern, 3 port, 4 starboard.
            water = new WaterVolume[5];
        }

        internal float Rudder => rudder;
        readonly float floatForce;
        readonly float floatTravel;
        readonly float waterDamping;
        readonly WaterVolume[] water;
        float rudder;

        /// <summary>
        /// z above 0.5 gives 11, or 17 with y above 0.5. z below -0.5 gives -4. Otherwise 0.
        /// </summary>
        internal static float Throttle(Vector3 command)
            => command.z > 0.5f ? command.y > 0.5f ? FullSpeed : CruiseSpeed : command.z < -0.5f ? -ReverseSpeed : 0f;

        /// <summary>
        /// Steering alone counts as power once moving faster than 0.5.
        /// </summary>
        internal static bool WantsPower(Vector3 command, float speed)
            => Throttle(command) != 0f || speed > 0.5f && Mathf.Abs(command.x) > 0.05f;

        // Sample corners of the scow's submerged footprint rather than a single point.
        internal bool Float(Rigidbody body, float dt)
        {
            var transform = body.transform;
            var center = body.worldCenterOfMass;
            var bow = transform.position + transform.forward * HalfLength;
            var stern = transform.position - transform.forward * HalfLength;
            var port = transform.position - transform.right * HalfBeam;
            var starboard = transform.position + transform.right * HalfBeam;
            float centerLevel = Floating.GetWaterLevel(center, ref water[0]);
            // A level below -900 means no water here, so no buoyancy is applied.
            if (centerLevel < -900f) return false;
            float bowLevel = Wave(bow, 1, centerLevel);
            float sternLevel = Wave(stern, 2, centerLevel);
            float portLevel = Wave(port, 3, centerLevel);
            float starboardLevel = Wave(starboard, 4, centerLevel);
            // Surface is the mean of the five samples.
            float surface = (centerLevel + bowLevel + sternLevel + portLevel + starboardLevel) * 0.2f;
            // Sag at which lift balances gravity. With defaults: 2 × 9.81 / 50 ≈ 0.39 m below the
            // surface.
            float free = floatTravel * -Physics.gravity.y / (50f * floatForce);
            float depth = transform.position.y - surface - free - Waterline;
            if (depth >= 0f) return false;
            // Fraction of float travel below the resting line, from 0 to 1.
            float submerged = Mathf.Clamp01(-depth / floatTravel);
            // Scaled by 50 × dt, so at dt 0.02 the impulse per unit of lift equals the body's
            // mass.
            float impulse = body.mass * dt * 50f;
            void FloatPoint(Vector3 point, float level)
            {
                // Signed square of the clamped gap: water 1 m above a point gives 0.15, so the
                // impulse is 0.0225 × impulse.
                float lift = Mathf.Clamp((level - point.y) * 0.15f, -0.5f, 0.5f);
                body.AddForceAtPosition(Vector3.up * (lift * Mathf.Abs(lift) * impulse), point, ForceMode.Impulse);
            }
            body.AddForceAtPosition(Vector3.up * (floatForce * submerged * impulse), center, ForceMode.Impulse);
            var velocity = body.linearVelocity;
            // Quadratic vertical damping, clamped to 1 m/s per step.
            float drag = Mathf.Clamp(velocity.y * Mathf.Abs(velocity.y) * waterDamping * submerged * dt * 50f, -1f, 1f);
            body.linearVelocity = velocity - Vector3.up * drag;
            FloatPoint(bow, bowLevel); FloatPoint(stern, sternLevel); FloatPoint(port, portLevel); FloatPoint(starboard, starboardLevel);
            KeepDeckLevel(body, bowLevel - sternLevel, starboardLevel - portLevel);
            return true;
        }

        /// <summary>
        /// Tilts the target up vector along the wave slope: pitch is bowRise / 7.64, clamped to
        /// ±0.24. It applies torque toward that target, minus damping on non-yaw spin. When nearly
        /// upside down and the cross product is tiny, it rolls about forward.
        /// </summary>
        static void KeepDeckLevel(Rigidbody body, float bowRise, float starboardRise)
        {
            const float bowSpan = HalfLength * 2f, beamSpan = HalfBeam * 2f;
            var transform = body.transform;
            var ahead = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            var starboard = Vector3.Cross(Vector3.up, ahead);
            float pitch = Mathf.Clamp(bowRise / bowSpan, -0.24f, 0.24f);
            float roll = Mathf.Clamp(starboardRise / beamSpan, -0.24f, 0.24f);
            var target = (Vector3.up - ahead * pitch - starboard * roll).normalized;
            var axis = Vector3.Cross(transform.up, target);
            if (Vector3.Dot(transform.up, target) < -0.9f && axis.sqrMagnitude < 0.04f) axis = transform.forward * 0.35f;
            var angular = Vector3.ProjectOnPlane(body.angularVelocity, Vector3.up);
            body.AddTorque(axis * 12f - angular * 4.5f, ForceMode.Acceleration);
        }

        float Wave(Vector3 point, int index, float center)
        {
            float level = Floating.GetWaterLevel(point, ref water[index]);
            return level < -900f ? center : level;
        }

        /// <summary>
        /// The rudder eases every call, even out of water. Motion is skipped when dry or when
        /// forward tilts more than 60° from level (flat length below 0.5).
        /// </summary>
        internal void Move(Rigidbody body, bool ridden, bool wet, bool powered, Vector3 command, float dt)
        {
            var transform = body.transform;
            var velocity = body.linearVelocity;
            var angular = body.angularVelocity;

            rudder = CenterRudder(rudder, ridden ? command.x : 0f, dt);
            if (!wet) return;
            var ahead = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            if (ahead.sqrMagnitude < 0.25f) return;
            ahead.Normalize();
            var starboard = Vector3.Cross(Vector3.up, ahead);

            if (!ridden)
            {
                // Parked hull bleeds horizontal speed and yaw: at dt 0.02, keep ≈ 0.942.
                float keep = Mathf.Exp(-ParkHold * dt);
                body.linearVelocity = new Vector3(velocity.x * keep, velocity.y, velocity.z * keep);
                body.angularVelocity = angular - Vector3.up * (Vector3.Dot(angular, Vector3.up) * (1f - keep));
                return;
            }

            float along = Vector3.Dot(velocity, ahead), side = Vector3.Dot(velocity, starboard);
            var (forwardSpeed, sidewaysSpeed) = Advance(along, side, powered ? Throttle(command) : 0f, dt);
            // Replaces only the along and side components, leaving vertical speed to Float.
            body.linearVelocity = velocity + ahead * (forwardSpeed - along) + starboard * (sidewaysSpeed - side);
            float turnTarget = TurnVelocity(powered ? rudder : 0f, along);
            float yaw = angular.y;
            // Yaw moves toward its target at 2.7 rad/s².
            body.angularVelocity = angular + Vector3.up * (Mathf.MoveTowards(yaw, turnTarget, 2.7f * dt) - yaw);
        }

        /// <summary>
        /// Returns toward centre at 2.8/s and deflects at 1.6/s. Example: current 0.5, target 0, dt
        /// 0.1 gives 0.22.
        /// </summary>
        internal static float CenterRudder(float current, float target, float dt)
        {
            target = Mathf.Clamp(target, -1f, 1f);
            bool centering = Mathf.Abs(target) < Mathf.Abs(current) || target * current < 0f;
            return Mathf.MoveTowards(current, target, (centering ? 2.8f : 1.6f) * dt);
        }

        /// <summary>
        /// Speeds up at 5 (3 in reverse), coasts down at 2.5 and brakes at 6.5. Sideways speed
        /// decays by Grip, and half of the lost amount is added to forward speed above 1 m/s. The
        /// clamp keeps the result within the larger of the current and target speeds. Example:
        /// along 10, side 2, target 11, dt 0.1 gives 10.5, plus 0.197 from grip, so 10.697.
        /// </summary>
        internal static (float Along, float Side) Advance(float along, float side, float target, float dt)
        {
            bool pushes = Mathf.Abs(target) > Mathf.Abs(along) && target * along >= 0f;
            float acceleration = pushes ? Acceleration * (target < 0f ? 0.6f : 1f)
                : target == 0f ? Coasting : 6.5f;
            float forward = Mathf.MoveTowards(along, target, acceleration * dt);
            float lateral = side * Mathf.Exp(-Grip * dt);
            if (Mathf.Abs(forward) > 1f) forward += Mathf.Sign(forward) * Mathf.Abs(side - lateral) * 0.5f;
            float ceiling = Mathf.Max(Mathf.Abs(along), Mathf.Abs(target));
            return (Mathf.Clamp(forward, -ceiling, ceiling), lateral);
        }

        // At a stop there is no flow over the rudder, even if the engine and helm cue are keeping it deflected.
        internal static float TurnVelocity(float steer, float along)
            => (along < -0.5f ? -steer : steer) * TurnRate * Mathf.Deg2Rad * Mathf.InverseLerp(0.4f, 9f, Mathf.Abs(along));
    }
}
