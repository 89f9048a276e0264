/*
 * Registers a custom survivor and adds three gameplay hooks to the game. Awake fills a Fighter
 * with stats and text, creates the Pursuit and Mark buffs and the Refund signal, defines four
 * skills, then calls Hooks. The TakeDamage hook scales outgoing damage from the stack count that
 * Pursuer keeps on the attacker's body. Server damage events feed those stacks. A death event
 * sends Refund when the killing blow's source is Special. Pursuer must be on the body prefab,
 * because the damage hook and the damage-dealt event both look it up on the attacker.
 */
using BepInEx;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using System.IO;
using Jalrorix;

namespace AnissaMod
{
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.content_management")]
    [BepInPlugin("local.jalrorix.anissa", "AnissaMod", "0.1.0")]
    public class AnissaPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static fields so the hooks and Pursuer can reach these buffs. They stay null until Awake
        /// runs past the Init check.
        /// </summary>
        internal static BuffDef Pursuit, Mark, Refund;

        private void Awake()
        {
            // Set before Init, because other helpers such as WinAudio write warnings through
            // Fighter.Log.
            Fighter.Log = Logger;

            // ============================== TUNING ==============================
            var f = new Fighter
            {
                Name = "Anissa",
                Display = "Anissa",
                Subtitle = "Jalrorix Enforcer",
                Description =
                    "Anissa is a Jalrorix enforcer: relentless, precise and fast." +
                    "<color=#CCD3E0>\n\n< ! > Relentless Pursuit rewards staying on one target." +
                    "\n\n< ! > Piercing Strike marks enemies to take more damage from you." +
                    "\n\n< ! > Supersonic Dash has two charges and hurts whatever you pass through." +
                    "\n\n< ! > Kills with Execution Protocol refund a Piercing Strike charge.</color>",
                Outro = "..and so she left, her mission complete.",
                Fail = "..and so she fell, her pursuit ended.",
                Color = new Color(0.75f, 0.12f, 0.20f),   // crimson
                Health = 150f, LevelHealth = 45f,
                Damage = 13f, LevelDamage = 2.6f,
                Armor = 20f, Regen = 2f, Speed = 8.5f, Mass = 200f,
                Sort = 102f,
            };
            // ====================================================================
            if (!f.Init(Path.GetDirectoryName(Info.Location))) return;

            // Pursuer sets this buff's count directly. The TakeDamage hook reads it back as the
            // stack count.
            Pursuit = Fighter.Buff("AnissaPursuit", new Color(0.9f, 0.3f, 0.35f), true, false, Icons.Slashes());
            // Mark is what the TakeDamage hook checks for the ×1.15 multiplier. Piercing Strike
            // applies it for 3s.
            Mark    = Fighter.Buff("AnissaMark", new Color(1f, 0.85f, 0.2f), false, true, Icons.Shockwave());
            // Sent from the death hook. The callback gives the secondary one stock, but only while
            // it is below maxStock, so a full secondary gains nothing.
            Refund  = Fighter.Signal("AnissaRefund", b =>
            {
                var s = b.skillLocator ? b.skillLocator.secondary : null;
                if (s && s.stock < s.maxStock) s.AddOneStock();
            });

            f.Passive("Relentless Pursuit",
                "Each consecutive hit on the same enemy grants <style=cIsDamage>+3% damage</style> (up to 8 stacks). At max stacks your attacks ignore <style=cIsDamage>10% of armor</style>. Resets after <style=cIsUtility>3s</style> without hitting it, or on a new target.");

            // Barrage reads its step through SetStep. The five steps match its five-entry tables.
            SteppedSkillDef primary = f.Skill<SteppedSkillDef>("PRIMARY", "Jalrorix Barrage",
                "<style=cIsUtility>Agile</style>. A 5-hit combo for <style=cIsDamage>110%</style> ×4, then <style=cIsDamage>160% damage</style>. The last hit has no knockback, so the target stays in reach.",
                typeof(Barrage), "Weapon", 0f, EntityStates.InterruptPriority.Any, Icons.Slashes(), 1);
            primary.stepCount = 5;
            // If the next press comes later than this grace time, the stepped skill restarts from
            // the first step.
            primary.stepGraceDuration = 0.6f;
            primary.keywordTokens = new[] { "KEYWORD_AGILE" };

            f.Skill<SkillDef>("SECONDARY", "Piercing Strike",
                "Lunge about 15m toward the crosshair (upward too), piercing every enemy in the way for <style=cIsDamage>350% damage</style>. Hit enemies take <style=cIsDamage>+15% damage</style> from you for <style=cIsUtility>3s</style>.",
                typeof(PiercingStrike), "Weapon", 5f, EntityStates.InterruptPriority.Skill, Icons.Fireball(), 1);

            // Sprinting is kept on activation, so the dash can start from a sprint without
            // cancelling it.
            f.Skill<SkillDef>("UTILITY", "Supersonic Dash",
                "Dash in your movement direction at <style=cIsUtility>+250% movement speed</style> for <style=cIsUtility>1.25s</style>, dealing <style=cIsDamage>150% damage</style> to enemies you pass through. Holds <style=cIsUtility>2 charges</style>.",
                typeof(SupersonicDash), "Body", 5f, EntityStates.InterruptPriority.Any, Icons.Dash(), 2)
                .cancelSprintingOnActivation = false;

            // The refund hook looks only at DamageSource.Special on the killing blow. Execution
            // Protocol's damage must carry that source for the refund to happen.
            f.Skill<SkillDef>("SPECIAL", "Execution Protocol",
                "Rush the targeted enemy and strike it <style=cIsDamage>6×180%</style>, then finish with <style=cIsDamage>400% damage</style>. A kill restores a <style=cIsUtility>Piercing Strike</style> charge.",
                typeof(ExecutionProtocol), "Weapon", 12f, EntityStates.InterruptPriority.PrioritySkill, Icons.Shockwave(), 1);

            // Runs after all skills are registered, because Hooks reads Fighter.I and its Body.
            Hooks();
            Logger.LogInfo("Anissa registered (stat fields resolved: " + Stat.Ok + ")");
        }

        private static void Hooks()
        {
            Fighter f = Fighter.I;

            // The damage is changed before orig runs, so the game's own armor step sees the
            // boosted value. Worked example: 8 stacks on a target with 100 armor and Mark gives
            // 1.24 × 200/190 × 1.15 ≈ 1.50×.
            On.RoR2.HealthComponent.TakeDamage += (orig, self, info) =>
            {
                if (self && info != null && info.attacker)
                {
                    CharacterBody a = info.attacker.GetComponent<CharacterBody>();
                    if (f.Is(a))
                    {
                        // Stacks count only on the target they were built on.
                        var p = a.GetComponent<Pursuer>();
                        // Stacks built on another enemy count as zero here.
                        int stacks = p && p.target == self ? a.GetBuffCount(Pursuit) : 0;
                        info.damage *= 1f + 0.03f * stacks;
                        float armor = self.body ? self.body.armor : 0f;
                        // Multiplying by (100+a)/(100+0.9a) offsets the usual 100/(100+a)
                        // reduction so that only 90% of the armor applies. Armor of zero or below
                        // is skipped.
                        if (stacks >= 8 && armor > 0f)
                            info.damage *= (100f + armor) / (100f + 0.90f * armor);
                        if (self.body && self.body.HasBuff(Mark)) info.damage *= 1.15f;
                    }
                }
                // orig is called on every path, modified or not.
                orig(self, info);
            };

            GlobalEventManager.onServerDamageDealt += r =>
            {
                // This runs on the server only. Hits with zero proc coefficient do not advance or
                // refresh the stacks.
                if (!f.Is(r.attackerBody) || r.damageInfo == null || r.damageInfo.procCoefficient <= 0f) return;
                var p = r.attackerBody.GetComponent<Pursuer>();
                if (p) p.Hit(r.victim);
            };

            GlobalEventManager.onCharacterDeathGlobal += r =>
            {
                CharacterBody a = r.attackerBody;
                if (!f.Is(a) || r.damageInfo == null) return;
                if (r.damageInfo.damageType.damageSource == DamageSource.Special) Fighter.Send(a, Refund);
            };

            // Added to the body prefab, so every spawned copy carries its own stacks.
            f.Body.AddComponent<Pursuer>();
        }
    }

    // Relentless Pursuit: stacks follow consecutive hits on the same HealthComponent
    public class Pursuer : MonoBehaviour
    {
        /// <summary>
        /// The TakeDamage hook reads this to confirm that the stacks belong to the current victim.
        /// </summary>
        internal HealthComponent target;
        private float since;
        private int stacks;
        private CharacterBody body;

        private void Start() { body = GetComponent<CharacterBody>(); }

        public void Hit(HealthComponent victim)
        {
            // Example: a 9th hit on the same target stays at 8. A hit on a different target
            // restarts at 1.
            stacks = victim == target ? Mathf.Min(8, stacks + 1) : 1;
            target = victim;
            since = 0f;
            // The buff count mirrors stacks, because the hook reads the buff and not this field.
            if (body) body.SetBuffCount(AnissaPlugin.Pursuit.buffIndex, stacks);
        }

        private void FixedUpdate()
        {
            // Hit is driven by a server-only event, so the decay runs on the server too. It does
            // nothing while idle.
            if (!UnityEngine.Networking.NetworkServer.active || stacks == 0) return;
            since += Time.fixedDeltaTime;
            // Stacks are dropped after 3s without a hit, or when the target is destroyed or dead.
            if (since >= 3f || !target || !target.alive)
            {
                stacks = 0;
                target = null;
                if (body) body.SetBuffCount(AnissaPlugin.Pursuit.buffIndex, 0);
            }
        }
    }
}
