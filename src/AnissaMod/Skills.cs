/*
 * Entity states for three of the survivor's skills. Barrage is a stepped melee combo:
 * SteppedSkillDef hands it the step, and it lands one area hit per swing. PiercingStrike is a
 * fixed-time lunge along the authority's aim that hits each body once and applies Mark.
 * SupersonicDash builds on the normal movement state, steers a horizontal dash, and deals its own
 * server-side overlap damage. Each state uses isAuthority to pick who moves the body and who ends
 * the state.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Jalrorix;

namespace AnissaMod
{
    // Primary: 5-hit punch combo with no knockback on the last hit.
    public class Barrage : FState, SteppedSkillDef.IStepSetter
    {
        /// <summary>
        /// All three tables are indexed by step, 0–4. Their length must match stepCount 5 in the
        /// plugin.
        /// </summary>
        private static readonly float[] Coef = { 1.1f, 1.1f, 1.1f, 1.1f, 1.6f };
        private static readonly float[] Dur = { 0.36f, 0.40f, 0.48f, 0.45f, 0.50f };
        private static readonly string[] Sfx = { "sfx_l", "sfx_l", "sfx_l3", "sfx_m", "sfx_h" };

        private int step;
        private float duration;
        private bool hit;

        /// <summary>
        /// Called by SteppedSkillDef before OnEnter, so step is already set when the duration is
        /// computed.
        /// </summary>
        public void SetStep(int i) { step = i; }

        public override void OnEnter()
        {
            base.OnEnter();
            // Example: step 0 at attack speed 1.5 gives 0.36/1.5 = 0.24s.
            duration = Dur[step] / attackSpeedStat;
            StartAimMode(duration + 0.5f, false);
            PlayFull("Primary" + (step + 1), duration);
            Util.PlaySound(step == 4 ? "Play_merc_m1_hard_swing" : "Play_loader_m1_swing", gameObject);
            Sfx(Sfx[step]);
            // The final step always plays the heavy voice. Earlier steps play one only 30% of the
            // time.
            if (step == 4) Vo("vo_heavy");
            else if (Random.value < 0.30f) Vo(step < 2 ? "vo_light" : "vo_med");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Forward root motion during the first 40% of the swing, scaled against the base speed
            // of 8.5. At base speed that is 4 units per second.
            if (isAuthority && characterMotor && fixedAge < duration * 0.40f)
                characterMotor.rootMotion += Fwd * (4f * moveSpeedStat / 8.5f * Time.fixedDeltaTime);
            // The hit flag makes the strike land exactly once, at 35% of the swing.
            if (!hit && fixedAge >= duration * 0.35f)
            {
                hit = true;
                // Only the final step passes 0 instead of 300 as the last argument.
                Area(Front(1.6f, 1f), 2.3f, Coef[step], DamageSource.Primary, step == 4 ? 0f : 300f);
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Before the hit lands, only Skill priority or higher can interrupt. Afterward,
            // anything can, which lets the next primary press chain.
            return hit ? InterruptPriority.Any : InterruptPriority.Skill;
        }

        /// <summary>
        /// The step is sent as a byte so remote copies play the same swing and table entries.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write((byte)step); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); step = r.ReadByte(); }
    }

    // Secondary: lunge ~15m toward the crosshair (allowed to go up a little), piercing
    // everything in the way; hit enemies take +15% damage from Anissa for 3s.
    public class PiercingStrike : FState
    {
        private const float Dur = 0.7f;
        private const float Lunge = 0.4f;
        private const float Speed = 38f;

        private float duration;
        private Vector3 dir;
        /// <summary>
        /// One set per lunge, shared across every tick's Area call.
        /// </summary>
        private readonly HashSet<HealthComponent> once = new HashSet<HealthComponent>();

        public override void OnEnter()
        {
            base.OnEnter();
            // Only the recovery scales with attack speed. The lunge is a fixed 0.4s at 38 m/s,
            // about 15.2m.
            duration = Dur / attackSpeedStat;
            // Only the authority reads the aim. Other copies receive dir through OnDeserialize.
            if (isAuthority) dir = GetAimRay().direction.normalized;
            // Ungrounding is needed for upward aims. Without it the motor would stay stuck to the
            // ground.
            if (characterMotor && dir.y > 0.1f && isAuthority) characterMotor.Motor.ForceUnground();
            if (characterDirection) characterDirection.forward = new Vector3(dir.x, 0f, dir.z);
            PlayFull("Pierce", duration);
            Util.PlaySound("Play_huntress_shift_mini_blink", gameObject);
            Vo("vo_pierce");
            Sfx("sfx_pierce");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge < Lunge)
            {
                if (isAuthority && characterMotor) characterMotor.velocity = dir * Speed;
                // Runs every tick of the lunge. Each returned victim gets Mark for 3s.
                foreach (var h in Area(characterBody.corePosition + dir, 2.6f, 3.5f,
                    DamageSource.Secondary, 600f, once: once))
                {
                    if (h.body) h.body.AddTimedBuff(AnissaPlugin.Mark, 3f);
                }
            }
            else if (isAuthority && characterMotor && fixedAge < Lunge + Time.fixedDeltaTime * 1.5f)
            {
                // This cuts speed to 20% for the one or two ticks just after the lunge, so the
                // body doesn't keep flying.
                characterMotor.velocity *= 0.2f;
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(dir); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); dir = r.ReadVector3(); }
    }

    // Utility: move-direction dash that damages whatever it passes through.
    public class SupersonicDash : GenericCharacterMain
    {
        /// <summary>
        /// A 3.5× move direction is the +250% movement speed given in the skill text.
        /// </summary>
        private const float Dur = 1.25f;
        private const float SpeedMul = 3.5f;

        private Vector3 dir;
        /// <summary>
        /// -1 means nothing was saved. OnExit restores air control only when a value was stored.
        /// </summary>
        private float savedAir = -1f;
        private readonly HashSet<HealthComponent> once = new HashSet<HealthComponent>();

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) { savedAir = characterMotor.airControl; characterMotor.airControl = 1f; }
            // Falls back from move input to the facing direction, then to transform.forward.
            dir = inputBank && inputBank.moveVector.sqrMagnitude > 0.01f ? inputBank.moveVector.normalized
                : characterDirection ? characterDirection.forward : transform.forward;
            // Flattened so the dash stays horizontal even if the fallback vector tilts.
            dir.y = 0f; dir.Normalize();
            PlayAnimation("FullBody, Override", "Dash", "Attack.playbackRate", 0.43f, 0.05f);
            Util.PlaySound("Play_huntress_shift_mini_blink", gameObject);
            Fighter.I.Sfx(gameObject, "sfx_dash", 1f);
            if (Random.value < 0.5f) Fighter.I.Vo(gameObject, "vo_dash");
            EffectManager.SpawnEffect(Fighter.Shockwave, new EffectData { origin = characterBody.corePosition, scale = 3f }, false);
        }

        public override void HandleMovements()
        {
            base.HandleMovements();
            if (!isAuthority || !characterMotor || !inputBank) return;
            Vector3 m = inputBank.moveVector;
            m.y = 0f;
            // Each call turns 15% of the way toward the input, so steering is gradual.
            if (m.sqrMagnitude > 0.01f) dir = Vector3.Slerp(dir, m.normalized, 0.15f);
            // Overwrites the move direction that base.HandleMovements set.
            characterMotor.moveDirection = dir * SpeedMul;
            if (characterDirection) characterDirection.forward = dir;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Damage is applied on the server only. The once set stops a body from being hit more
            // than once per dash.
            if (NetworkServer.active && characterBody)
            {
                Vector3 c = characterBody.corePosition;
                const float radius = 2.2f;
                int mask = LayerIndex.entityPrecise.mask;
                foreach (Collider col in Physics.OverlapSphere(c, radius, mask, QueryTriggerInteraction.Collide))
                {
                    HurtBox hb = col.GetComponent<HurtBox>();
                    HealthComponent h = hb ? hb.healthComponent : null;
                    if (!h || h == healthComponent || !h.alive || once.Contains(h) ||
                        !FriendlyFireManager.ShouldDirectHitProceed(h, teamComponent.teamIndex)) continue;
                    // Added before damaging, so a body with several hurtboxes in the sphere is hit
                    // only once.
                    once.Add(h);
                    DamageInfo d = new DamageInfo
                    {
                        attacker = gameObject,
                        inflictor = gameObject,
                        damage = damageStat * 1.5f,
                        crit = RollCrit(),
                        procCoefficient = 1f,
                        position = hb.transform.position,
                        force = dir * 800f,
                        damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility)
                    };
                    // With this body as attacker, the plugin's TakeDamage hook applies Pursuit and
                    // Mark here too.
                    h.TakeDamage(d);
                    // Called by hand because the DamageInfo is built directly, so on-hit and
                    // on-all item effects still fire.
                    GlobalEventManager.instance.OnHitEnemy(d, h.gameObject);
                    GlobalEventManager.instance.OnHitAll(d, h.gameObject);
                    EffectManager.SimpleImpactEffect(Fighter.HitEffect, hb.transform.position, -dir, true);
                }
            }
            // The dash length is a fixed 1.25s, not scaled by attack speed.
            if (isAuthority && fixedAge >= Dur) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (characterMotor && savedAir >= 0f) characterMotor.airControl = savedAir;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }
}
