/*
 * Checks, in one test, what the plug-in registers at start-up: the log line it writes, the
 * survivor's text tokens, colour and sort position, the body's stats, its three buffs, the passive
 * and the four skill slots. Each skill's definition and state type must also appear in the
 * catalogs, not just on the slot.
 */
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace AnissaMod.Tests
{
    public class LoadTests : Arena
    {
        [Fact]
        public void AwakeRegistersAnissaWithHerTuningBuffsPassiveAndSkills()
        {
            // Log is filled once by Arena's static constructor, so this is the plug-in's start-up
            // output.
            Assert.Contains("Anissa registered (stat fields resolved: True)", Log);

            SurvivorDef s = Survivor;
            GameObject prefab = s.bodyPrefab;
            CharacterBody b = prefab.GetComponent<CharacterBody>();
            Assert.Contains(prefab, Catalog.bodyPrefabs);
            Assert.Equal("Anissa", Language.GetString(s.displayNameToken));
            Assert.Equal("Jalrorix Enforcer", Language.GetString(b.subtitleNameToken));
            Assert.StartsWith("Anissa is a Jalrorix enforcer", Language.GetString(s.descriptionToken));
            Assert.Equal("..and so she left, her mission complete.", Language.GetString(s.outroFlavorToken));
            Assert.Equal("..and so she fell, her pursuit ended.", Language.GetString(s.mainEndingEscapeFailureFlavorToken));
            Assert.Equal(new Color(0.75f, 0.12f, 0.20f), s.primaryColor);
            Assert.Equal(s.primaryColor, b.bodyColor);
            Assert.Equal(102f, s.desiredSortPosition);
            // Read pairwise: health 150 plus 45 a level, damage 13 plus 2.6 a level, armor 20,
            // regen 2, move speed 8.5 and motor mass 200.
            Assert.Equal(new[] { 150f, 45f, 13f, 2.6f, 20f, 2f, 8.5f, 200f },
                new[] { b.baseMaxHealth, b.levelMaxHealth, b.baseDamage, b.levelDamage, b.baseArmor, b.baseRegen, b.baseMoveSpeed, prefab.GetComponent<CharacterMotor>().mass });

            BuffDef pursuit = Catalog.buffDefs.Single(d => d.name == "AnissaPursuit");
            BuffDef mark = Catalog.buffDefs.Single(d => d.name == "AnissaMark");
            BuffDef refund = Catalog.buffDefs.Single(d => d.name == "AnissaRefund");
            Assert.True(pursuit.canStack && !pursuit.isDebuff && !pursuit.isHidden);
            Assert.True(mark.isDebuff && !mark.canStack && !mark.isHidden);
            Assert.True(refund.isHidden && refund.canStack);
            // Three distinct indices show that each buff got its own slot; two buffs sharing one
            // would count as 2.
            Assert.Equal(3, new[] { pursuit, mark, refund }.Select(d => d.buffIndex).Distinct().Count());

            SkillLocator sl = prefab.GetComponent<SkillLocator>();
            Assert.True(sl.passiveSkill.enabled);
            Assert.Equal("Relentless Pursuit", Language.GetString(sl.passiveSkill.skillNameToken));

            // Each row is slot, state type, state machine name, cooldown in seconds, interrupt
            // priority, max stock and display name; the utility's stock of 2 is the dash's two
            // charges.
            var expected = new[]
            {
                (sl.primary, typeof(Barrage), "Weapon", 0f, InterruptPriority.Any, 1, "Jalrorix Barrage"),
                (sl.secondary, typeof(PiercingStrike), "Weapon", 5f, InterruptPriority.Skill, 1, "Piercing Strike"),
                (sl.utility, typeof(SupersonicDash), "Body", 5f, InterruptPriority.Any, 2, "Supersonic Dash"),
                (sl.special, typeof(ExecutionProtocol), "Weapon", 12f, InterruptPriority.PrioritySkill, 1, "Execution Protocol"),
            };
            foreach (var (slot, state, machine, cooldown, priority, stock, name) in expected)
            {
                SkillDef d = slot.skillDef;
                Assert.Equal((state, machine, cooldown, priority, stock, name),
                    (d.activationState.stateType, d.activationStateMachineName, d.baseRechargeInterval, d.interruptPriority, d.baseMaxStock, Language.GetString(d.skillNameToken)));
                Assert.Contains(d, Catalog.skillDefs);
                Assert.Contains(state, Catalog.entityStateTypes);
            }
            // Five steps, the count the Barrage test walks through.
            Assert.Equal(5, Assert.IsType<SteppedSkillDef>(sl.primary.skillDef).stepCount);
            Assert.False(sl.utility.skillDef.cancelSprintingOnActivation);
            Assert.NotNull(prefab.GetComponent<Pursuer>());
        }
    }
}
