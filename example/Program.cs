// Does the host's part: loads the plug-in as the mod loader does, spawns Anissa and an enemy in
// front of her, and uses each skill in turn as the game does when its key is pressed.
using System.Linq;
using AnissaMod;
using RoR2;
using RoR2.ContentManagement;
using StandIn;
using UnityEngine;

new GameObject("BepInEx").AddComponent<AnissaPlugin>();
CharacterBody anissa = Spawn(Catalog.survivorDefs.Single(s => s.cachedName == "Anissa").bodyPrefab, Vector3.zero, TeamIndex.Player);
GameObject lemurian = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/LemurianBody");
// The value is written on the prefab before Spawn, so the clone starts with it when CharacterBody
// copies baseMaxHealth into health at start.
lemurian.GetComponent<CharacterBody>().baseMaxHealth = 300f;
CharacterBody enemy = Spawn(lemurian, new Vector3(0f, 0f, 3f), TeamIndex.Monster);
BuffDef pursuit = Catalog.buffDefs.Single(b => b.name == "AnissaPursuit"), mark = Catalog.buffDefs.Single(b => b.name == "AnissaMark");
SkillLocator skills = anissa.skillLocator;
InputBankTest input = anissa.GetComponent<InputBankTest>();
// Skill stocks and each machine's first state are set in Start, so some steps must run before any
// skill is used.
Run(0.1f);

for (int i = 1; i <= 5; i++) Use(skills.primary, "Barrage " + i, 0.6f);
input.aimDirection = Toward(enemy);
Use(skills.secondary, "Piercing Strike", 0.8f);
input.moveVector = Toward(enemy);
Use(skills.utility, "Supersonic Dash", 1.3f);
input.moveVector = Vector3.zero;
// Each pass waits for a special stock, which comes back one per recharge interval, then fires at
// the enemy again until it dies.
while (enemy.healthComponent.alive)
{
    while (skills.special.stock == 0) Run(0.1f);
    input.aimDirection = Toward(enemy);
    // Kept so the kill's effect on the Piercing Strike stock can be printed.
    int before = skills.secondary.stock;
    Use(skills.special, "Execution Protocol", 2f);
    if (!enemy.healthComponent.alive)
        System.Console.WriteLine($"Piercing Strike stock before the kill {before}, after {skills.secondary.stock}");
}

CharacterBody Spawn(GameObject prefab, Vector3 at, TeamIndex team)
{
    GameObject g = Object.Instantiate(prefab);
    g.transform.position = at;
    g.GetComponent<TeamComponent>().teamIndex = team;
    return g.GetComponent<CharacterBody>();
}

// A unit vector on the line between body centres; if the two are at the same point, normalized
// gives zero.
Vector3 Toward(CharacterBody target) => (target.corePosition - anissa.corePosition).normalized;

void Run(float seconds)
{
    // Counts fixed steps until the total reaches seconds, so 0.1 s at a 0.02 s step takes about
    // five steps, since float sums may add one.
    for (float t = 0f; t < seconds; t += Time.fixedDeltaTime) PlayerLoop.Step();
}

void Use(GenericSkill skill, string name, float seconds)
{
    // A false result is ignored, so a skill that isn't ready just lets the time pass and the line
    // still prints.
    skill.ExecuteIfReady();
    Run(seconds);
    System.Console.WriteLine($"{name,-18} enemy health {enemy.healthComponent.health,6:0.0}  pursuit {anissa.GetBuffCount(pursuit)}" +
        $"  marked {enemy.HasBuff(mark),-5}  stocks {skills.primary.stock} {skills.secondary.stock} {skills.utility.stock} {skills.special.stock}");
}
