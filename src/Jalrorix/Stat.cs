using RoR2;
using System.Reflection;

namespace Jalrorix
{
    // Writes a fighter's tuning into the body's base-stat fields, found by name through reflection.
    public static class Stat
    {
        // True when every field was found.
        public static bool Ok;

        internal static void Write(CharacterBody body, Fighter f)
        {
            // & rather than &&, so every field is written and each missing one logged.
            Ok = Set(body, "baseMaxHealth", f.Health) & Set(body, "levelMaxHealth", f.LevelHealth)
                & Set(body, "baseDamage", f.Damage) & Set(body, "levelDamage", f.LevelDamage)
                & Set(body, "baseArmor", f.Armor) & Set(body, "baseRegen", f.Regen) & Set(body, "baseMoveSpeed", f.Speed);
        }

        private static bool Set(CharacterBody body, string field, float value)
        {
            FieldInfo fi = typeof(CharacterBody).GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fi == null)
            {
                Fighter.Log.LogWarning("stat field not found: " + field);
                return false;
            }
            fi.SetValue(body, value);
            return true;
        }
    }
}
