using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace LanleVo.CardKit
{
    /// <summary>
    /// Gives a hand-written <see cref="Obstacles.ObstacleGameModifiers.ObstacleGameModifier"/> subclass
    /// CardKit support: patches its <c>ApplyModifier</c> once per modifier type.
    /// </summary>
    /// <remarks>
    /// For an obstacle that holds no CardKit card the original <c>ApplyModifier</c> runs
    /// as before. For one that does, the card's <c>OnApply</c> runs instead of it.
    /// </remarks>
    internal static class ModifierHook
    {
        private static readonly HashSet<Type> Patched = new HashSet<Type>();

        /// <summary>
        /// Called once per card, when the deck is built: no-op unless its
        /// carrier's prefab type is a modifier we haven't already patched.
        /// </summary>
        public static void Ensure(Type modifierType)
        {
            // HashSet.Add returns false for a type already present, so each modifier type is
            // patched at most once however many cards name it.
            if (modifierType == null || !Patched.Add(modifierType))
                return;

            MethodInfo method = AccessTools.Method(modifierType, "ApplyModifier");
            if (method == null)
            {
                // The type stays in Patched, so later cards naming it skip this error and are
                // never patched either.
                CardKitPlugin.Log.LogError($"{modifierType.Name} has no ApplyModifier; its CardKit cards won't do anything.");
                return;
            }

            CardKitPlugin.Harmony.Patch(method, prefix: new HarmonyMethod(typeof(ModifierHook), nameof(Prefix)));
        }

        private static bool Prefix(Obstacles.Obstacle __instance)
        {
            // A null card means the obstacle holds no CardKit card.
            Card card = CardRuntime.CardOf(__instance, out _);
            if (card == null)
                return true; // an ordinary modifier: untouched

            // The card's action replaces the modifier's own effect for this obstacle.
            try { card.OnApply?.Invoke(CardRuntime.Context(card, __instance)); }
            catch (Exception e) { CardKitPlugin.Log.LogError($"Card '{card.Name}' OnApply failed: {e}"); }
            // Returning false makes Harmony skip the original ApplyModifier, even when OnApply
            // threw or was null.
            return false;
        }
    }
}
