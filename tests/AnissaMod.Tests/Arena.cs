/*
 * Loads the plug-in once for the whole test run and lets each test spawn bodies, step the game and
 * read the damage dealt. The static constructor adds the plug-in component while console output is
 * captured into Log. Each test instance hooks TakeDamage to record hits and unhooks it in Dispose,
 * which also destroys whatever Spawn made. Tests run one at a time because the live object list,
 * the hook and the catalogs are shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AnissaMod;
using RoR2;
using RoR2.ContentManagement;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnissaMod.Tests
{
    // The plug-in, loaded once as the mod loader loads it, and a place to spawn bodies that is
    // cleared after each test.
    public abstract class Arena : IDisposable
    {
        public static readonly string Log;
        private readonly List<GameObject> spawned = new();
        // Each hit's victim and damage before the plug-in's hook scales it.
        protected readonly List<(HealthComponent victim, float damage, DamageInfo info)> hits = new();

        /// <summary>
        /// xUnit builds a new instance per test, so each test records only its own hits.
        /// </summary>
        protected Arena() => On.RoR2.HealthComponent.TakeDamage += Record;
        private void Record(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo info)
        {
            hits.Add((self, info.damage, info));
            orig(self, info);
        }

        static Arena()
        {
            TextWriter console = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            new GameObject("BepInEx").AddComponent<AnissaPlugin>();
            System.Console.SetOut(console);
            Log = log.ToString();
        }

        public static SurvivorDef Survivor => Catalog.survivorDefs.Single(s => s.cachedName == "Anissa");

        protected GameObject Spawn(GameObject prefab, Vector3 at, TeamIndex team)
        {
            GameObject g = UnityEngine.Object.Instantiate(prefab);
            g.transform.position = at;
            g.GetComponent<TeamComponent>().teamIndex = team;
            spawned.Add(g);
            return g;
        }

        protected CharacterBody Anissa() => Spawn(Survivor.bodyPrefab, Vector3.zero, TeamIndex.Player).GetComponent<CharacterBody>();

        protected CharacterBody Enemy(Vector3 at, float health = 10000f)
        {
            GameObject g = Spawn(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/LemurianBody"), at, TeamIndex.Monster);
            g.GetComponent<CharacterBody>().baseMaxHealth = health;
            return g.GetComponent<CharacterBody>();
        }

        protected static void Run(float seconds = 0.02f)
        {
            // Takes about seconds / 0.02 steps, for example 30 for 0.6; the default gives one
            // step.
            for (float t = 0f; t < seconds; t += Time.fixedDeltaTime) PlayerLoop.Step();
        }

        protected float[] Damage(CharacterBody victim) => hits.Where(h => h.victim == victim.healthComponent).Select(h => h.damage).ToArray();

        public void Dispose()
        {
            On.RoR2.HealthComponent.TakeDamage -= Record;
            // Destroy takes the objects out of the live list, so later tests' steps no longer
            // reach them.
            spawned.ForEach(UnityEngine.Object.Destroy);
        }
    }
}
