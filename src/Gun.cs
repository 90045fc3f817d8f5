using UnityEngine;

namespace Solrenia.FieldArtillery
{
    public sealed class Gun : MonoBehaviour, Hoverable, Interactable, IDoodadController
    {
        public string m_prefab; public Transform m_swivel;
        public long User => 0L;
        internal void Configure(MountedGun spec, GunBuilder builder) { m_prefab = spec.Prefab; m_swivel = builder.Swivel; }
        public string GetHoverText() => ""; public string GetHoverName() => "";
        public bool Interact(Humanoid user, bool hold, bool alt) => false;
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public void OnUseStop(Player player) { }
        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) { }
        public Component GetControlledComponent() => this; public Vector3 GetPosition() => transform.position; public bool IsValid() => this;
    }

    internal static class BoltDraw { internal static void Add(GunBuilder builder, Transform bolt, float scale, bool loaded) { } }
    internal static class ShotPresentation { internal static void SetModel(Transform root, Transform model) { } }
}
