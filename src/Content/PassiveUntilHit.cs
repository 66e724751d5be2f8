/*
 * Creatures carrying this component enter a shared static set on Awake and leave it on destroy. A
 * Harmony prefix on BaseAI.IsEnemy reads that set and, for a listed creature paired with a player,
 * answers from the creature's aggravated state instead of the game's own check.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SyvoNor.Content
{
    /// <summary>
    /// Keeps registered variant creatures neutral towards players until they are aggravated.
    /// Only creatures carrying this component are affected, so nothing else in the world changes.
    /// </summary>
    internal sealed class PassiveUntilHit : MonoBehaviour
    {
        internal static readonly HashSet<Character> Live = new HashSet<Character>();
        private Character _c;
        private void Awake() { _c = GetComponent<Character>(); if (_c) Live.Add(_c); }
        private void OnDestroy() { if (_c) Live.Remove(_c); }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
        internal static class IsEnemyPatch
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character a, Character b, ref bool __result)
            {
                if (Live.Count == 0 || !a || !b) return true;
                // Either argument may be the listed creature; when both are listed, a is used.
                Character me = Live.Contains(a) ? a : Live.Contains(b) ? b : null;
                if (me == null) return true;
                Character other = me == a ? b : a;
                if (!other.IsPlayer()) return true;
                BaseAI ai = me.GetBaseAI();
                // A creature without a BaseAI counts as not hostile.
                __result = ai != null && ai.IsAggravated();
                return false;
            }
        }
    }
}
