using UnityEngine;

namespace Solrenia.FieldArtillery
{
    public sealed class Gyrocopter : MonoBehaviour
    {
        public bool Marine => false; public bool IsLanded => true; public bool IsBurning => false; public bool Valid => true;
        public bool Occupied => false; public bool CanFuel => IsLanded; internal float Rudder => 0f;
        public ZDOID Rider(int role) => ZDOID.None;
        internal void RequestSeat(int role, Player player) { }
        internal void ReleaseSeat(int role) { }
        internal void SendHeartbeat(int role) { }
        internal void SendMotion(Vector3 command) { }
        internal void SetExit(Player player, Transform anchor) { }
        internal void SetMotorAudio(AudioSource source) { }
        internal void Configure(GyrocopterStation pilot, GyrocopterStation passenger = null, Container hopper = null, Transform propeller = null,
            Transform rotor = null, bool restrictToSurfacePlayers = false, string fuel = null, GameObject light = null, GameObject burn = null) { }
    }
}
