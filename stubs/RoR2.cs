// Stand-in for the game itself (RoR2, its skills, content catalogs and entity states), which cannot
// be had here: the asset loader, bodies, health, skills, state machines, buffs, searches and the
// console, each doing the plainest real thing. Sound, animation, effects, aim mode, grounding and
// camera shake do nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        // Any "Prefabs/CharacterBodies/*Body" is a new survivor body prefab; another path an empty prefab of that name.
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            string name = path.Substring(path.LastIndexOf('/') + 1);
            var g = new GameObject(name, false);
            // Any path gives an object in this stub, so Init's missing-body check cannot fail
            // here; the game's loader gives null for a path it does not have.
            if (!path.StartsWith("Prefabs/CharacterBodies/") || !name.EndsWith("Body")) return g as T;
            g.AddComponent<CharacterBody>();
            g.AddComponent<HealthComponent>();
            g.AddComponent<TeamComponent>();
            g.AddComponent<Collider>();
            g.AddComponent<HurtBox>();
            g.AddComponent<CharacterDirection>();
            g.AddComponent<InputBankTest>();
            SkillLocator s = g.AddComponent<SkillLocator>();
            s.primary = g.AddComponent<GenericSkill>();
            s.secondary = g.AddComponent<GenericSkill>();
            s.utility = g.AddComponent<GenericSkill>();
            s.special = g.AddComponent<GenericSkill>();
            Machine(g, "Body", typeof(GenericCharacterMain));
            Machine(g, "Weapon", typeof(Idle));
            g.AddComponent<CharacterMotor>();
            return g as T;
        }

        private static void Machine(GameObject g, string name, Type main)
        {
            EntityStateMachine m = g.AddComponent<EntityStateMachine>();
            m.customName = name;
            m.mainStateType = new SerializableEntityStateType(main);
        }
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new();
        public static string GetString(string token) => strings.TryGetValue(token, out string s) ? s : token;
    }

    public class Console
    {
        public static Console instance = new();
        /// <summary>
        /// Only these two console variables exist in this stub, each starting at "100"; the game's
        /// console holds many more.
        /// </summary>
        private readonly Dictionary<string, BaseConVar> vars = new() { ["volume_master"] = new(), ["volume_sfx"] = new() };
        public BaseConVar FindConVar(string name) => vars.TryGetValue(name, out BaseConVar v) ? v : null;
    }

    public class BaseConVar
    {
        private string value = "100";
        public string GetString() => value;
        public void SetString(string newValue) => value = newValue;
    }

    public enum BuffIndex { }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor;
        public bool canStack, isDebuff, isHidden;
        public Sprite iconSprite;
        public BuffIndex buffIndex;
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public GameObject bodyPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public enum TeamIndex { Neutral, Player, Monster }

    public struct TeamMask
    {
        public int mask;
        public static TeamMask GetEnemyTeams(TeamIndex team) => new() { mask = ~(1 << (int)team) };
        public bool HasTeam(TeamIndex team) => (mask & (1 << (int)team)) != 0;
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class CharacterBody : MonoBehaviour
    {
        public string baseNameToken, subtitleNameToken;
        public Color bodyColor;
        public float baseMaxHealth, levelMaxHealth, baseDamage, levelDamage, baseArmor, baseRegen, baseMoveSpeed;
        public float damage, armor, moveSpeed, attackSpeed = 1f, crit;
        private Dictionary<BuffIndex, int> buffs;
        private List<(BuffDef def, float left)> timed;

        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position - Vector3.up;
        // The stand-in is the host and controls every body.
        public bool hasEffectiveAuthority => true;

        private void Awake() { buffs = new(); timed = new(); }

        // Stats at level 1, from the base fields.
        private void Start()
        {
            damage = baseDamage;
            armor = baseArmor;
            moveSpeed = baseMoveSpeed;
            healthComponent.health = baseMaxHealth;
        }

        private void FixedUpdate()
        {
            for (int i = timed.Count - 1; i >= 0; i--)
            {
                (BuffDef def, float left) = timed[i];
                left -= Time.fixedDeltaTime;
                if (left > 0f) { timed[i] = (def, left); continue; }
                timed.RemoveAt(i);
                SetBuffCount(def.buffIndex, GetBuffCount(def) - 1);
            }
        }

        public int GetBuffCount(BuffDef def) => buffs.TryGetValue(def.buffIndex, out int n) ? n : 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;
        public void SetBuffCount(BuffIndex index, int count) => buffs[index] = count;

        // A stackable buff gets a stack with its own time; another starts its one stack's time again.
        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def.canStack) { timed.RemoveAll(t => t.def == def); SetBuffCount(def.buffIndex, 0); }
            timed.Add((def, duration));
            SetBuffCount(def.buffIndex, GetBuffCount(def) + 1);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public bool alive => health > 0f;
        public CharacterBody body => GetComponent<CharacterBody>();

        // The hooks run first; the game's part is below.
        public void TakeDamage(DamageInfo info) => On.RoR2.HealthComponent.Run(this, info, (self, i) => self.Apply(i));

        private void Apply(DamageInfo info)
        {
            if (!alive) return;
            float dealt = info.damage * (info.crit ? 2f : 1f);
            if (body.armor > 0f) dealt *= 100f / (100f + body.armor);
            health -= dealt;
            GlobalEventManager.Dealt(new DamageReport
            {
                attackerBody = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null,
                damageInfo = info,
                victim = this,
            }, !alive);
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
    }

    // Names a hurtbox across the network by its object's id.
    public struct HurtBoxReference
    {
        public uint rootObjectId;
        public static HurtBoxReference FromHurtBox(HurtBox hurtBox) => new() { rootObjectId = hurtBox ? hurtBox.gameObject.id : 0 };
        public HurtBox ResolveHurtBox() => GameObject.Find(rootObjectId)?.GetComponent<HurtBox>();
        public void Write(NetworkWriter writer) => writer.Write(rootObjectId);
        public void Read(NetworkReader reader) => rootObjectId = reader.ReadUInt32();
    }

    public class KinematicCharacterMotor
    {
        public void ForceUnground(float time = 0.1f) { }
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity, moveDirection, rootMotion;
        public float airControl = 0.25f, mass = 100f;
        public KinematicCharacterMotor Motor = new();

        // Moves by velocity, by the move direction at the body's move speed and by root motion;
        // then friction slows the velocity.
        private void FixedUpdate()
        {
            transform.position += (velocity + moveDirection * GetComponent<CharacterBody>().moveSpeed) * Time.fixedDeltaTime + rootMotion;
            rootMotion = Vector3.zero;
            float drop = 80f * Time.fixedDeltaTime;
            velocity = velocity.magnitude > drop ? velocity - velocity.normalized * drop : Vector3.zero;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward { get => transform.forward; set => transform.forward = value; }
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 moveVector, aimDirection = Vector3.forward;
        public Vector3 aimOrigin => transform.position;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;

        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily _skillFamily;
        public int stock;
        internal int step;
        private float rechargeStopwatch;

        public SkillDef skillDef => _skillFamily?.variants[0].skillDef;
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        public EntityStateMachine stateMachine =>
            gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == skillDef.activationStateMachineName);

        private void Start() => stock = maxStock;

        // One stock back each recharge interval while below the maximum.
        private void FixedUpdate()
        {
            if (stock >= maxStock) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < skillDef.baseRechargeInterval) return;
            rechargeStopwatch = 0f;
            stock++;
        }

        public void AddOneStock() => stock++;

        // Spends a stock and sets the skill's state when the machine's state lets its priority interrupt.
        public bool ExecuteIfReady()
        {
            EntityStateMachine m = stateMachine;
            if (stock < 1 || !m || m.MinimumInterruptPriority() > skillDef.interruptPriority) return false;
            m.SetNextState(skillDef.InstantiateNextState(this));
            stock--;
            return true;
        }
    }

    public struct SerializableEntityStateType
    {
        public Type stateType;
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        internal EntityState Instantiate() => (EntityState)Activator.CreateInstance(stateType);
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType mainStateType;
        public EntityState state, nextState;

        private void Start() => SetState(mainStateType.Instantiate());

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state.FixedUpdate();
        }

        private void SetState(EntityState s)
        {
            nextState = null;
            state?.OnExit();
            state = s;
            s.outer = this;
            s.OnEnter();
        }

        public void SetNextState(EntityState s) => nextState = s;
        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate());
        internal InterruptPriority MinimumInterruptPriority() => (nextState ?? state).GetMinimumInterruptPriority();
    }

    public enum DamageType { Generic }
    public enum DamageTypeExtended { Generic }
    public enum DamageSource { NoneSpecified, Primary, Secondary, Utility, Special }

    public struct DamageTypeCombo
    {
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource) { this.damageSource = damageSource; }
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
    }

    public class DamageReport
    {
        public CharacterBody attackerBody;
        public DamageInfo damageInfo;
        public HealthComponent victim;
    }

    public class GlobalEventManager
    {
        public static GlobalEventManager instance = new();
        public static event Action<DamageReport> onServerDamageDealt, onCharacterDeathGlobal;

        internal static void Dealt(DamageReport report, bool killed)
        {
            onServerDamageDealt?.Invoke(report);
            if (killed) onCharacterDeathGlobal?.Invoke(report);
        }

        /// <summary>
        /// Empty in this stub, so Area's calls trigger nothing; in the game these run the
        /// attacker's on-hit item effects.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    public static class FriendlyFireManager
    {
        /// <summary>
        /// Only teams decide here; the game also lets a same-team hit proceed when friendly fire is
        /// on.
        /// </summary>
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeam) =>
            victim.GetComponent<TeamComponent>().teamIndex != attackerTeam;
    }

    // Live hurtboxes of the masked teams within distance and angle of the search ray; line of sight
    // is not modelled.
    public class BullseyeSearch
    {
        public enum SortMode { None, Angle }
        public CharacterBody viewer;
        public Vector3 searchOrigin, searchDirection;
        public float maxDistanceFilter = float.MaxValue, maxAngleFilter = 180f;
        public TeamMask teamMaskFilter;
        public bool filterByLoS;
        public SortMode sortMode;
        private List<HurtBox> candidates = new();

        public void RefreshCandidates()
        {
            float Angle(HurtBox h) => Vector3.Angle(searchDirection, h.transform.position - searchOrigin);
            candidates = GameObject.live.SelectMany(g => g.GetComponents<HurtBox>())
                .Where(h => h.healthComponent.alive && teamMaskFilter.HasTeam(h.GetComponent<TeamComponent>().teamIndex)
                    && Vector3.Distance(h.transform.position, searchOrigin) <= maxDistanceFilter && Angle(h) <= maxAngleFilter)
                .OrderBy(h => sortMode == SortMode.Angle ? Angle(h) : 0f).ToList();
        }

        public void FilterOutGameObject(GameObject gameObject) => candidates.RemoveAll(h => h.gameObject == gameObject);
        public IEnumerable<HurtBox> GetResults() => candidates;
    }

    public struct LayerIndex
    {
        public int mask;
        public static LayerIndex entityPrecise;
    }

    public static class Util
    {
        public static void PlaySound(string soundString, GameObject gameObject) { }
    }

    public class EffectData
    {
        public Vector3 origin;
        public float scale;
    }

    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) { }
        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit) { }
    }

    public struct Wave
    {
        public float amplitude, frequency;
    }

    public static class ShakeEmitter
    {
        public static void CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale) { }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public string[] keywordTokens;
        public SerializableEntityStateType activationState;
        public float baseRechargeInterval;
        public InterruptPriority interruptPriority;
        public Sprite icon;
        public int baseMaxStock = 1;
        public bool cancelSprintingOnActivation = true;

        public virtual EntityState InstantiateNextState(GenericSkill skill) => activationState.Instantiate();
    }

    public class SteppedSkillDef : SkillDef
    {
        public int stepCount = 2;
        /// <summary>
        /// Never read in this stub, so the step only advances; in the game the step returns to 0
        /// once the skill goes unused for longer than this grace time.
        /// </summary>
        public float stepGraceDuration = 0.1f;

        public interface IStepSetter
        {
            void SetStep(int i);
        }

        // Hands the state the skill's next step, then moves it on, back to 0 after the last.
        public override EntityState InstantiateNextState(GenericSkill skill)
        {
            EntityState s = base.InstantiateNextState(skill);
            if (s is IStepSetter setter) setter.SetStep(skill.step);
            skill.step = (skill.step + 1) % stepCount;
            return s;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants;

        public struct Variant
        {
            public SkillDef skillDef;
        }
    }
}

namespace RoR2.ContentManagement
{
    // The stand-in's catalogs: what ContentAddition registered.
    public static class Catalog
    {
        public static readonly List<GameObject> bodyPrefabs = new();
        public static readonly List<SurvivorDef> survivorDefs = new();
        public static readonly List<BuffDef> buffDefs = new();
        public static readonly List<SkillDef> skillDefs = new();
        public static readonly List<SkillFamily> skillFamilies = new();
        public static readonly List<Type> entityStateTypes = new();
    }
}

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Frozen, Vehicle, Death }

    public class EntityState
    {
        public EntityStateMachine outer;
        protected float fixedAge;

        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        // The stand-in is the host, with authority over every body.
        protected bool isAuthority => true;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => outer.GetComponent<CharacterDirection>();
        protected InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        protected HealthComponent healthComponent => outer.GetComponent<HealthComponent>();
        protected TeamComponent teamComponent => outer.GetComponent<TeamComponent>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        protected TeamIndex GetTeam() => teamComponent.teamIndex;
        protected void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transition = 0f) { }
    }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f, damageStat, moveSpeedStat, critStat;

        public override void OnEnter()
        {
            attackSpeedStat = characterBody.attackSpeed;
            damageStat = characterBody.damage;
            moveSpeedStat = characterBody.moveSpeed;
            critStat = characterBody.crit;
        }

        protected Ray GetAimRay() => new(inputBank.aimOrigin, inputBank.aimDirection);
        protected void StartAimMode(float duration, bool snap) { }
        protected bool RollCrit() => UnityEngine.Random.value * 100f < critStat;
    }

    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            HandleMovements();
        }

        // Steers the motor from the input bank.
        public virtual void HandleMovements()
        {
            // Only the move direction is copied in this stub; the game's version also handles
            // jumping and sprinting from the input bank.
            if (characterMotor && inputBank) characterMotor.moveDirection = inputBank.moveVector;
        }
    }

    public class Idle : EntityState { }
}
