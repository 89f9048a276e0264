/*
 * Spawns Anissa and enemies mostly along the z axis, runs one step so Start runs, calls
 * ExecuteIfReady, and runs long enough for the state to finish. It then compares Arena's recorded
 * hits with multiples of base damage D. The last test sends states through a NetworkWriter and
 * reader and reads their private fields back by reflection.
 */
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace AnissaMod.Tests
{
    // Each skill used through its GenericSkill on a spawned Anissa; damages are before the Pursuit bonus.
    public class SkillTests : Arena
    {
        /// <summary>
        /// Anissa's base damage at level one, 13, as LoadTests checks; a coefficient of 3.5 gives
        /// 45.5.
        /// </summary>
        private const float D = 13f;

        [Fact]
        public void BarrageHitsFiveStepsInTurnTheLastWithNoForce()
        {
            CharacterBody a = Anissa(), e = Enemy(new Vector3(0f, 0f, 3f));
            Run();
            for (int i = 0; i < 5; i++)
            {
                Assert.True(a.skillLocator.primary.ExecuteIfReady());
                // About 30 steps per press, enough for each step to end before the next call.
                Run(0.6f);
            }
            // Steps one to four hit for 14.3 each and the fifth for 20.8.
            Assert.Equal(new[] { 1.1f * D, 1.1f * D, 1.1f * D, 1.1f * D, 1.6f * D }, Damage(e));
            Assert.All(hits.Take(4), h => Assert.True(h.info.force.magnitude > 0f));
            Assert.Equal(Vector3.zero, hits[4].info.force);
        }

        [Fact]
        public void PiercingStrikeLungesAlongTheAimHittingAndMarkingEachEnemyOnce()
        {
            CharacterBody a = Anissa(), e1 = Enemy(new Vector3(0f, 0f, 5f)), e2 = Enemy(new Vector3(0f, 0f, 10f));
            Run();
            Assert.True(a.skillLocator.secondary.ExecuteIfReady());
            Run(0.8f);
            // Enemies at z 5 and 10 lie on the lunge path; she stops between 13 and 17.
            Assert.InRange(a.corePosition.z, 13f, 17f);
            BuffDef mark = AnissaPlugin.Mark;
            foreach (CharacterBody e in new[] { e1, e2 })
            {
                Assert.Equal(new[] { 3.5f * D }, Damage(e));
                Assert.True(e.HasBuff(mark));
            }
            // About 3.8 s after the strike, both marks have expired.
            Run(3f);
            Assert.False(e1.HasBuff(mark) || e2.HasBuff(mark));
        }

        [Fact]
        public void SupersonicDashHasTwoChargesAndHitsWhatItPassesOnce()
        {
            CharacterBody a = Anissa(), e = Enemy(new Vector3(0f, 0f, 8f));
            a.GetComponent<InputBankTest>().moveVector = Vector3.forward;
            Run();
            GenericSkill dash = a.skillLocator.utility;
            Assert.True(dash.ExecuteIfReady());
            Run(1.3f);
            Assert.Equal(new[] { 1.5f * D }, Damage(e));
            Assert.True(a.corePosition.z > 30f);
            // The second charge is still there after 1.3 s, and using it empties the stock,
            // because the 5 s cooldown has not refilled the first.
            Assert.True(dash.ExecuteIfReady());
            Assert.Equal(0, dash.stock);
        }

        [Fact]
        public void ExecutionProtocolHitsTheAimedEnemyAndAKillRefundsOnePiercingStrike()
        {
            // aside sits 20 units off the aim line with 1 health, so any hit at all would show in
            // its damage.
            CharacterBody a = Anissa(), e = Enemy(new Vector3(0f, 0f, 20f)), aside = Enemy(new Vector3(20f, 0f, 0f), 1f);
            Run();
            Assert.True(a.skillLocator.special.ExecuteIfReady());
            Run(2f);
            // Six hits of 23.4 and a final one of 52.
            Assert.Equal(Enumerable.Repeat(1.8f * D, 6).Append(4f * D), Damage(e));
            Assert.Empty(Damage(aside));

            // A kill at full Piercing Strike stock gives nothing; one after a spent charge gives it back.
            foreach (int spent in new[] { 0, 1 })
            {
                // A fresh Anissa each round, so the special's 12 s cooldown from the last use does
                // not block it.
                a = Anissa();
                e = Enemy(new Vector3(0f, 0f, -10f), 1f);
                a.GetComponent<InputBankTest>().aimDirection = -Vector3.forward;
                Run();
                // Secondary's max stock is 1: spending 0 keeps it full, and spending 1 leaves 0
                // for the kill to refill.
                a.skillLocator.secondary.stock -= spent;
                Assert.True(a.skillLocator.special.ExecuteIfReady());
                Run(2f);
                Assert.False(e.healthComponent.alive);
                Assert.Equal(1, a.skillLocator.secondary.stock);
            }
        }

        [Fact]
        public void StatesReadBackWhatTheyWrite()
        {
            CharacterBody e = Enemy(new Vector3(0f, 0f, 5f));
            var barrage = new Barrage();
            barrage.SetStep(3);
            Assert.Equal(3, Field(RoundTrip(barrage, new Barrage()), "step"));
            Assert.Equal(new Vector3(0f, 0.6f, 0.8f), Field(RoundTrip(With(new PiercingStrike(), "dir", new Vector3(0f, 0.6f, 0.8f)), new PiercingStrike()), "dir"));
            var exec = RoundTrip(With(With(new ExecutionProtocol(), "target", e.GetComponent<HurtBox>()), "aim", Vector3.forward), new ExecutionProtocol());
            Assert.Equal(Vector3.forward, Field(exec, "aim"));
            Assert.Same(e.GetComponent<HurtBox>(), ((HurtBoxReference)Field(exec, "targetRef")).ResolveHurtBox());
        }

        private static T RoundTrip<T>(T from, T to) where T : EntityStates.EntityState
        {
            var w = new NetworkWriter();
            from.OnSerialize(w);
            to.OnDeserialize(new NetworkReader(w.ToArray()));
            return to;
        }

        private static FieldInfo F(object o, string name) => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        private static object Field(object o, string name) => F(o, name).GetValue(o);
        private static T With<T>(T o, string name, object value) { F(o, name).SetValue(o, value); return o; }
    }
}
