/*
 * Skill state that rushes the character at one enemy, lands a six-strike area flurry around it,
 * then a heavier finishing strike with knockback, and returns to the main state. On the authority
 * side OnEnter picks the enemy nearest the aim direction within 30 units, 25 degrees and line of
 * sight. OnSerialize sends that target and the aim so other copies resolve the same target in
 * OnEnter. If the target is missing or dead, Point falls back to a spot ahead along the stored
 * aim, so the strikes still land.
 */
using EntityStates;
using RoR2;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Jalrorix;

namespace AnissaMod
{
    // Blink-rush onto the nearest valid foe, a Primary flurry, then the
    // finisher. Damages in a radius around the marked target.
    public class ExecutionProtocol : FState
    {
        private const float Rush = 0.25f;     // s to cross the gap
        private const float HitGap = 0.11f;   // s between flurry strikes
        private const float FinishDur = 0.55f;
        private HurtBox target;
        private int hits;
        private float next;
        private bool finishing, struck;
        private float finishAt;
        private Vector3 aim;
        /// <summary>
        /// Filled only by OnDeserialize; non-authority copies resolve it in OnEnter.
        /// </summary>
        private HurtBoxReference targetRef;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                var ray = GetAimRay();
                aim = ray.direction;
                var search = new BullseyeSearch
                {
                    viewer = characterBody,
                    searchOrigin = ray.origin,
                    searchDirection = ray.direction,
                    maxDistanceFilter = 30f,
                    maxAngleFilter = 25f,
                    teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
                    filterByLoS = true,
                    sortMode = BullseyeSearch.SortMode.Angle,
                };
                search.RefreshCandidates();
                search.FilterOutGameObject(gameObject);
                // Angle sorting puts the foe closest to the crosshair first; with no candidates
                // this is null.
                target = search.GetResults().FirstOrDefault();
                if (characterMotor) characterMotor.Motor.ForceUnground(0.1f);
            }
            else target = targetRef.ResolveHurtBox();
            StartAimMode(3f, true);
            Vo("vo_exec");
            Util.PlaySound("Play_huntress_shift_mini_blink", gameObject);
            // The first flurry strike waits until the rush window ends.
            next = Rush;
        }

        // Where the execution centers: the marked foe, or dead ahead.
        private Vector3 Point =>
            target && target.healthComponent && target.healthComponent.alive
                ? target.transform.position
                : characterBody.corePosition + aim * 2.5f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!characterMotor) { outer.SetNextStateToMain(); return; }
            var to = Point - characterBody.corePosition;
            if (isAuthority)
            {
                // During the rush the speed covers the gap in Rush seconds, with a floor of 30: 15
                // units away gives 60, while 5 units gives 20, which is raised to 30. Afterwards
                // the character creeps at 12 when farther than 3 units, and otherwise stops.
                if (fixedAge < Rush && to.magnitude > 2.5f)
                    characterMotor.velocity = to.normalized * Mathf.Max(30f, to.magnitude / Rush);
                else
                    characterMotor.velocity = to.magnitude > 3f ? to.normalized * 12f : Vector3.zero;
                // Facing uses only the horizontal offset so the body stays upright; tiny offsets
                // are skipped rather than normalized.
                var flat = new Vector3(to.x, 0f, to.z);
                if (characterDirection && flat.sqrMagnitude > 0.01f) characterDirection.forward = flat.normalized;
            }
            if (!finishing && fixedAge >= next)
            {
                if (hits < 6)
                {
                    PlayFull(hits % 2 == 0 ? "Primary1" : "Primary2", 0.22f);
                    Util.PlaySound("Play_loader_m1_swing", gameObject);
                    Sfx("sfx_flurry", 0.8f);
                    Area(Point, 2.6f, 1.8f, DamageSource.Special, 100f);
                    hits++;
                    // The gap shrinks with attack speed: at attackSpeedStat 2, strikes come every
                    // 0.055 s.
                    next = fixedAge + HitGap / attackSpeedStat;
                }
                else
                {
                    finishing = true;
                    finishAt = fixedAge;
                    PlayFull("Finisher", FinishDur / attackSpeedStat);
                    Vo("vo_exec_end");
                    Sfx("sfx_finish", 1f);
                }
            }
            // The finisher damage lands once, 0.22 s (scaled by attack speed) after the finisher
            // animation starts; struck blocks repeats.
            if (finishing && !struck && fixedAge >= finishAt + 0.22f / attackSpeedStat)
            {
                struck = true;
                Area(Point, 3f, 4f, DamageSource.Special, 2500f, force: hb => (aim + Vector3.up * 0.3f).normalized * 2500f);
                Util.PlaySound("Play_captain_m1_hit", gameObject);
                Sfx("sfx_finish_hit", 1f);
                Shake(Point, 2f, 0.3f, 25f);
            }
            // At attack speed 1 the state ends 0.55 s after the finisher begins.
            if (isAuthority && finishing && fixedAge >= finishAt + FinishDur / attackSpeedStat)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            // Write order must match OnDeserialize: target reference first, then aim.
            HurtBoxReference.FromHurtBox(target).Write(w);
            w.Write(aim);
        }

        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            targetRef.Read(r);
            aim = r.ReadVector3();
        }

        /// <summary>
        /// Only death-level interrupts can cut this state short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
