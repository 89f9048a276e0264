// Stand-in for the modding API (R2API, and the On.RoR2 hooks it generates), which cannot be had
// here: prefab cloning, texts, content registration into the stand-in's catalogs, and the
// TakeDamage hook chain.
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static class PrefabAPI
    {
        // A new prefab: not live until instantiated.
        public static GameObject InstantiateClone(this GameObject g, string name)
        {
            GameObject c = g.Copy(false);
            c.name = name;
            return c;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.strings[key] = value;
    }

    public static class ContentAddition
    {
        public static void AddBody(GameObject body) => Catalog.bodyPrefabs.Add(body);
        public static void AddSurvivorDef(SurvivorDef def) => Catalog.survivorDefs.Add(def);
        public static void AddSkillDef(SkillDef def) => Catalog.skillDefs.Add(def);
        public static void AddSkillFamily(SkillFamily family) => Catalog.skillFamilies.Add(family);

        public static void AddBuffDef(BuffDef def)
        {
            def.buffIndex = (BuffIndex)Catalog.buffDefs.Count;
            Catalog.buffDefs.Add(def);
        }

        public static void AddEntityState(Type type, out bool wasAdded)
        {
            wasAdded = !Catalog.entityStateTypes.Contains(type);
            if (wasAdded) Catalog.entityStateTypes.Add(type);
        }
    }
}

namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo info);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo info);

        private static readonly List<hook_TakeDamage> hooks = new();
        public static event hook_TakeDamage TakeDamage { add => hooks.Add(value); remove => hooks.Remove(value); }

        // The hook added last runs first; the innermost orig is the game's own TakeDamage.
        internal static void Run(global::RoR2.HealthComponent self, global::RoR2.DamageInfo info, orig_TakeDamage game)
        {
            orig_TakeDamage call = game;
            foreach (hook_TakeDamage h in hooks)
            {
                orig_TakeDamage inner = call;
                call = (s, i) => h(inner, s, i);
            }
            call(self, info);
        }
    }
}
