// Stand-in for the R2API mod library: the language table, the RecalculateStats hook (raised by the
// game's RecalculateStats and applied to the body's stats), and prefab cloning.
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value, string language) => Language.SetString(language, key, value);
    }

    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public class StatHookEventArgs
        {
            public float damageMultAdd;
            public float moveSpeedMultAdd;
            public float attackSpeedMultAdd;
            public float armorAdd;
        }

        private static StatHookEventHandler _handlers;

        static RecalculateStatsAPI() => CharacterBody.statHooks += Apply;

        public static event StatHookEventHandler GetStatCoefficients
        {
            add => _handlers += value;
            remove => _handlers -= value;
        }

        /// <summary>Each "MultAdd" term adds to the stat's multiplier; armorAdd adds flat armour.</summary>
        private static void Apply(CharacterBody body)
        {
            if (_handlers == null)
                return;
            var args = new StatHookEventArgs();
            _handlers(body, args);
            body.damage *= 1f + args.damageMultAdd;
            body.moveSpeed *= 1f + args.moveSpeedMultAdd;
            body.attackSpeed *= 1f + args.attackSpeedMultAdd;
            body.armor += args.armorAdd;
        }
    }

    public static class PrefabAPI
    {
        private static GameObject _prefabParent;

        /// <summary>A copy kept under an inactive parent, so it is a prefab: never awake, never stepped.</summary>
        public static GameObject InstantiateClone(this GameObject g, string nameToUse, bool registerNetwork = true)
        {
            if (!_prefabParent)
            {
                _prefabParent = new GameObject("PrefabParent");
                _prefabParent.SetActive(false);
            }
            var clone = Object.Instantiate(g, _prefabParent.transform);
            clone.name = nameToUse;
            return clone;
        }
    }
}
