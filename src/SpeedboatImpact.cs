/*
 * On the owner's instance only, turns collisions with IDestructible targets into damage credited
 * to the tracked driver. Track must be called with the driver and velocity first; only the
 * horizontal part of that velocity is kept.
 */
using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>Damages destructibles the vehicle runs into, scaled by its
/// closing speed, on behalf of its driver.</summary>
internal sealed class SpeedboatImpact : MonoBehaviour
{
    private ZNetView view;
    private ZDOID driver;
    private Vector3 approach;
    private Component lastHit;
    private float nextHit;

    private void Awake() => view = GetComponent<ZNetView>();

    internal void Track(ZDOID pilot, Vector3 velocity)
    {
        driver = pilot;
        approach = Vector3.ProjectOnPlane(velocity, Vector3.up);
    }

    private void OnCollisionEnter(Collision collision)
    {
        // Requires at least 4 units of tracked speed along the boat's heading.
        if (
            !view.IsValid()
            || !view.IsOwner()
            || driver.IsNone()
            || collision.contactCount == 0
            || Vector3.Dot(approach, transform.forward) < 4f
        )
            return;
        ContactPoint contact = collision.GetContact(0);
        // Closing speed into the surface. Example: 10 head-on gives blunt 90, push 24, and chop 30
        // on trees. Blunt caps at 150 from about 16.7 and push caps at 35 from about 14.6; chop
        // has no cap.
        float impact = Vector3.Dot(approach, -contact.normal);
        // Building pieces and players are ignored, and the same target is skipped for 0.65 seconds
        // after each hit.
        if (
            impact < 4f
            || collision.collider.GetComponentInParent<IDestructible>() is not Component target
            || target is WearNTear or Player
            || (target == lastHit && Time.time < nextHit)
        )
            return;
        Player pilot = ZNetScene.instance.FindInstance(driver)?.GetComponent<Player>();
        // Characters are hit only when they are enemies of the pilot.
        if (!pilot || (target is Character victim && !BaseAI.IsEnemy(pilot, victim)))
            return;
        lastHit = target;
        nextHit = Time.time + .65f;
        var hit = new HitData
        {
            m_point = contact.point,
            m_dir = approach.normalized,
            m_hitCollider = collision.collider,
            m_hitType = HitData.HitType.PlayerHit,
            m_toolTier = 1,
            m_pushForce = Mathf.Min(impact * 2.4f, 35f),
            m_damage = new HitData.DamageTypes
            {
                m_blunt = Mathf.Min(impact * 9f, 150f),
                m_chop = target is TreeBase or TreeLog ? impact * 3f : 0f
            }
        };
        hit.SetAttacker(pilot);
        ((IDestructible)target).Damage(hit);
    }
}
