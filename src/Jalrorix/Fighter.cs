using BepInEx.Logging;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Jalrorix
{
    // A playable survivor: its tuning, its body prefab, and the registration of its texts, buffs,
    // passive and skills.
    public class Fighter
    {
        /// <summary>
        /// Init and Stat write here when a piece is missing, so it must be assigned before Init
        /// runs.
        /// </summary>
        public static ManualLogSource Log;
        /// <summary>
        /// Set by Init to the last fighter that initialised successfully; FState's Sfx and Vo go
        /// through it.
        /// </summary>
        public static Fighter I;
        /// <summary>
        /// Loaded in Init; FState.Area uses HitEffect when no effect is passed.
        /// </summary>
        public static GameObject Shockwave, HitEffect;

        public string Name, Display, Subtitle, Description, Outro, Fail;
        public Color Color;
        public float Health, LevelHealth, Damage, LevelDamage, Armor, Regen, Speed, Mass, Sort;
        public GameObject Body;

        /// <summary>
        /// Static and shared by every fighter; a signal's index here is also its index in each
        /// SignalReceiver's seen array.
        /// </summary>
        private static readonly List<(BuffDef buff, Action<CharacterBody> onReceive)> signals = new List<(BuffDef, Action<CharacterBody>)>();

        // Token prefix of every text, e.g. ANISSA_NAME.
        private string Token => Name.ToUpperInvariant();

        // Clones the game's base survivor body as this fighter's and registers it with a survivor;
        // false, registering nothing, when the base body is missing. dir is the plug-in's folder.
        public bool Init(string dir)
        {
            const string basePath = "Prefabs/CharacterBodies/CommandoBody";
            GameObject source = LegacyResourcesAPI.Load<GameObject>(basePath);
            if (!source)
            {
                Log.LogError("base survivor body missing: " + basePath);
                return false;
            }
            I = this;
            Body = source.InstantiateClone(Name + "Body");
            CharacterBody b = Body.GetComponent<CharacterBody>();
            b.baseNameToken = Token + "_NAME";
            b.subtitleNameToken = Token + "_SUBTITLE";
            b.bodyColor = Color;
            // Stat.Write records in Stat.Ok whether every field was found, but Init does not check
            // it, so missing fields are only logged.
            Stat.Write(b, this);
            Body.GetComponent<CharacterMotor>().mass = Mass;
            // Added to the prefab, so every body spawned from it carries a receiver.
            Body.AddComponent<SignalReceiver>();

            LanguageAPI.Add(Token + "_NAME", Display);
            LanguageAPI.Add(Token + "_SUBTITLE", Subtitle);
            LanguageAPI.Add(Token + "_DESCRIPTION", Description);
            LanguageAPI.Add(Token + "_OUTRO", Outro);
            LanguageAPI.Add(Token + "_FAIL", Fail);

            ContentAddition.AddBody(Body);
            SurvivorDef s = ScriptableObject.CreateInstance<SurvivorDef>();
            s.cachedName = Name;
            s.bodyPrefab = Body;
            s.displayNameToken = Token + "_NAME";
            s.descriptionToken = Token + "_DESCRIPTION";
            s.outroFlavorToken = Token + "_OUTRO";
            s.mainEndingEscapeFailureFlavorToken = Token + "_FAIL";
            s.primaryColor = Color;
            s.desiredSortPosition = Sort;
            ContentAddition.AddSurvivorDef(s);

            Shockwave = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/LoaderGroundSlam");
            HitEffect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/HitsparkCommando");
            WinAudio.Init(Path.Combine(dir, "audio"));
            return true;
        }

        public static BuffDef Buff(string name, Color color, bool canStack, bool isDebuff, Sprite icon)
        {
            BuffDef d = ScriptableObject.CreateInstance<BuffDef>();
            d.name = name;
            d.buffColor = color;
            d.canStack = canStack;
            d.isDebuff = isDebuff;
            d.iconSprite = icon;
            ContentAddition.AddBuffDef(d);
            return d;
        }

        // A hidden, stackable buff that carries a message from the server to the peer that
        // controls the body; onReceive runs there once a stack.
        public static BuffDef Signal(string name, Action<CharacterBody> onReceive)
        {
            // Stackable, so each Send adds its own stack and receiver count instead of restarting
            // one stack's time.
            BuffDef d = Buff(name, new Color(1f, 1f, 1f), true, false, null);
            d.isHidden = true;
            signals.Add((d, onReceive));
            return d;
        }

        public static void Send(CharacterBody body, BuffDef signal)
        {
            // A stack lasts 0.5 s, so two Sends within that time make the count 2 and the receiver
            // runs the callback twice; off the server or with no body nothing happens.
            if (NetworkServer.active && body) body.AddTimedBuff(signal, 0.5f);
        }

        public void Passive(string name, string desc)
        {
            SkillLocator sl = Body.GetComponent<SkillLocator>();
            sl.passiveSkill.enabled = true;
            sl.passiveSkill.skillNameToken = Token + "_PASSIVE_NAME";
            sl.passiveSkill.skillDescriptionToken = Token + "_PASSIVE_DESCRIPTION";
            LanguageAPI.Add(Token + "_PASSIVE_NAME", name);
            LanguageAPI.Add(Token + "_PASSIVE_DESCRIPTION", desc);
        }

        // Puts a new skill, in a family of its own, into the body's PRIMARY, SECONDARY, UTILITY or
        // SPECIAL slot.
        public T Skill<T>(string slot, string name, string desc, Type state, string machine, float cooldown,
            InterruptPriority priority, Sprite icon, int stock) where T : SkillDef
        {
            SkillLocator sl = Body.GetComponent<SkillLocator>();
            // Any slot string other than the first three, including a misspelt one, lands in the
            // special slot.
            GenericSkill g = slot == "PRIMARY" ? sl.primary : slot == "SECONDARY" ? sl.secondary : slot == "UTILITY" ? sl.utility : sl.special;
            // For example ANISSA_SECONDARY, giving the tokens ANISSA_SECONDARY_NAME and
            // ANISSA_SECONDARY_DESCRIPTION.
            string t = Token + "_" + slot;
            T d = ScriptableObject.CreateInstance<T>();
            d.skillName = t;
            d.skillNameToken = t + "_NAME";
            d.skillDescriptionToken = t + "_DESCRIPTION";
            d.activationState = new SerializableEntityStateType(state);
            d.activationStateMachineName = machine;
            d.baseRechargeInterval = cooldown;
            d.interruptPriority = priority;
            d.icon = icon;
            d.baseMaxStock = stock;
            LanguageAPI.Add(t + "_NAME", name);
            LanguageAPI.Add(t + "_DESCRIPTION", desc);
            ContentAddition.AddSkillDef(d);
            ContentAddition.AddEntityState(state, out _);

            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            // A one-variant family replaces the slot's family on the prefab, so calling Skill
            // twice for one slot keeps only the second skill.
            family.variants = new[] { new SkillFamily.Variant { skillDef = d } };
            ContentAddition.AddSkillFamily(family);
            g._skillFamily = family;
            return d;
        }

        /// <summary>
        /// Recognises this fighter's live bodies by their name token; a missing body, a missing
        /// health component or a dead body gives false.
        /// </summary>
        public bool Is(CharacterBody b) =>
            b && b.healthComponent && b.healthComponent.alive && b.baseNameToken == Token + "_NAME";

        // WinAudio has no position, so only the locally controlled fighter is heard.
        public void Sfx(GameObject go, string group, float gain)
        {
            if (Local(go)) WinAudio.Sfx(group, gain);
        }

        public void Vo(GameObject go, string group)
        {
            if (Local(go)) WinAudio.Voice(group);
        }

        private bool Local(GameObject go)
        {
            CharacterBody b = go ? go.GetComponent<CharacterBody>() : null;
            // Is rules out other survivors, and authority picks the one body this peer controls.
            return Is(b) && b.hasEffectiveAuthority;
        }

        // On the body: runs each signal's onReceive on the peer with authority, once for each stack
        // it newly sees.
        private class SignalReceiver : MonoBehaviour
        {
            private CharacterBody body;
            private int[] seen;

            private void Start()
            {
                body = GetComponent<CharacterBody>();
                // Sized once at start, so signals registered after a body starts are never watched
                // on that body.
                seen = new int[signals.Count];
            }

            private void FixedUpdate()
            {
                // Callbacks run only where the body has authority, which is the peer Send
                // addresses.
                if (!body || !body.hasEffectiveAuthority) return;
                for (int i = 0; i < seen.Length; i++)
                {
                    int n = body.GetBuffCount(signals[i].buff);
                    // If seen is 1 and the count is 3, onReceive runs twice and seen becomes 3.
                    for (; seen[i] < n; seen[i]++) signals[i].onReceive(body);
                    // When stacks expire the count drops, for example from 3 to 0, and this lowers
                    // seen so that the next new stack triggers the callback again.
                    seen[i] = n;
                }
            }
        }
    }
}
