/*
 * Each test spawns one Anissa. Hit deals damage through TakeDamage with a chosen attacker and proc
 * coefficient and returns the health lost, so the numbers include the hook and armor.
 */
using RoR2;
using UnityEngine;
using Xunit;

namespace AnissaMod.Tests
{
    // Relentless Pursuit and the damage hook, with hits dealt as the game deals them.
    public class PursuitTests : Arena
    {
        private readonly CharacterBody a;
        private int Stacks => a.GetBuffCount(AnissaPlugin.Pursuit);

        public PursuitTests() => a = Anissa();

        private float Hit(CharacterBody victim, float proc = 1f, float damage = 100f, CharacterBody attacker = null)
        {
            float before = victim.healthComponent.health;
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = (attacker ?? a).gameObject, damage = damage, procCoefficient = proc });
            return before - victim.healthComponent.health;
        }

        [Fact]
        public void StacksFollowConsecutiveHitsOnOneTarget()
        {
            CharacterBody e1 = Enemy(new Vector3(50f, 0f, 0f)), e2 = Enemy(new Vector3(60f, 0f, 0f));
            Run();
            Hit(e1);
            // A hit with proc coefficient 0 adds no stack, so two hits still leave 1.
            Hit(e1, 0f);
            Assert.Equal(1, Stacks);
            for (int i = 0; i < 8; i++) Hit(e1);
            // Nine counting hits leave 8, so the stacks stop at 8.
            Assert.Equal(8, Stacks);
            Hit(e2);
            Assert.Equal(1, Stacks);
            Run(2f);
            Assert.Equal(1, Stacks);
            Hit(e2, 0f);
            Run(1.1f);
            // Stacks survive 2 s without hits, but 3.1 s after the last counting hit they are
            // gone; the zero-proc hit in between does not renew them.
            Assert.Equal(0, Stacks);
            Hit(e2);
            Hit(e2, 1f, 1e6f);
            Run();
            Assert.False(e2.healthComponent.alive);
            Assert.Equal(0, Stacks);
        }

        [Fact]
        public void DamageGrowsWithStacksBeatsArmorAtEightAndMarkedTakesMore()
        {
            CharacterBody plain = Enemy(new Vector3(50f, 0f, 0f)), armored = Enemy(new Vector3(60f, 0f, 0f)), marked = Enemy(new Vector3(70f, 0f, 0f));
            armored.baseArmor = 50f;
            Run();
            for (int s = 0; s <= 8; s++) Assert.Equal(100f * (1f + 0.03f * s), Hit(plain), 2);
            // A new target starts with no bonus.
            Assert.Equal(100f * 100f / 150f, Hit(armored), 2);
            for (int s = 1; s < 8; s++) Hit(armored);
            // At 8 stacks the hit deals 124, and armor counts at 90%, so 124 × 100 / 145 ≈ 85.5.
            Assert.Equal(124f * 100f / (100f + 0.9f * 50f), Hit(armored), 2);
            marked.AddTimedBuff(AnissaPlugin.Mark, 3f);
            Assert.Equal(115f, Hit(marked), 2);
            // With another body as attacker the mark adds nothing.
            Assert.Equal(100f, Hit(marked, 1f, 100f, plain), 2);
        }
    }
}
