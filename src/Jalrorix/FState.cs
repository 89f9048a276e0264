/*
 * Shared helpers for the fighter's attack states on top of BaseState: a level facing and points
 * measured from the feet to place hits, full-body animation timed to the attack, sound and voice
 * sent through Fighter.I so that only the locally controlled fighter is heard, camera shake, and a
 * sphere hit. Area is the only helper that changes game state, and only on the server. A state
 * that calls it over several frames can pass the same once set each time so that a target is hit
 * at most once.
 */
using EntityStates;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Jalrorix
{
    // Base of the fighter's attack states: facing, placement, animation, sound and area hits.
    public abstract class FState : BaseState
    {
        // Flat facing.
        protected Vector3 Fwd
        {
            get
            {
                // Uses the transform's forward when the body has no CharacterDirection.
                Vector3 f = characterDirection ? characterDirection.forward : transform.forward;
                // Dropping y keeps aim pitch out of placement; a facing straight up or down leaves
                // a zero vector, so Front then moves only upward.
                f.y = 0f;
                return f.normalized;
            }
        }

        // A point ahead of and above the body's feet.
        protected Vector3 Front(float ahead, float up) => characterBody.footPosition + Fwd * ahead + Vector3.up * up;

        protected void PlayFull(string anim, float duration) =>
            PlayAnimation("FullBody, Override", anim, "Attack.playbackRate", duration);

        protected void Sfx(string group, float gain = 1f) => Fighter.I.Sfx(gameObject, group, gain);
        protected void Vo(string group) => Fighter.I.Vo(gameObject, group);

        protected void Shake(Vector3 at, float amplitude, float duration, float radius) =>
            ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = amplitude, frequency = 30f }, duration, radius, true);

        // Server only: hits each live enemy with a hurtbox in the sphere, not already in once, for
        // damageStat × coef, pushed away from center (or by force). Returns those this call hit.
        protected List<HealthComponent> Area(Vector3 center, float radius, float coef, DamageSource source, float push,
            DamageType type = DamageType.Generic, GameObject effect = null, HashSet<HealthComponent> once = null,
            Func<HurtBox, Vector3> force = null)
        {
            var hit = new List<HealthComponent>();
            // Clients get an empty list, so callers that act on the result do nothing there.
            if (!NetworkServer.active) return hit;
            // Even without a caller's set, a fresh one stops a target with several hurtbox
            // colliders from being hit twice in one call.
            once = once ?? new HashSet<HealthComponent>();
            foreach (Collider col in Physics.OverlapSphere(center, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hb = col.GetComponent<HurtBox>();
                HealthComponent h = hb ? hb.healthComponent : null;
                // Skips colliders without a live health component, the attacker itself, targets
                // already hit, and hits that FriendlyFireManager refuses for the attacker's team.
                if (!h || h == healthComponent || !h.alive || once.Contains(h) ||
                    !FriendlyFireManager.ShouldDirectHitProceed(h, teamComponent.teamIndex)) continue;
                once.Add(h);
                hit.Add(h);
                Vector3 at = hb.transform.position;
                DamageInfo d = new DamageInfo
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    damage = damageStat * coef,
                    crit = RollCrit(),
                    procCoefficient = 1f,
                    position = at,
                    force = force != null ? force(hb) : (at - center).normalized * push,
                    damageType = new DamageTypeCombo(type, DamageTypeExtended.Generic, source)
                };
                h.TakeDamage(d);
                // On-hit and on-all events are raised after the damage is applied, for each target
                // hit.
                GlobalEventManager.instance.OnHitEnemy(d, h.gameObject);
                GlobalEventManager.instance.OnHitAll(d, h.gameObject);
                EffectManager.SimpleImpactEffect(effect ? effect : Fighter.HitEffect, at, center - at, true);
            }
            return hit;
        }
    }
}
