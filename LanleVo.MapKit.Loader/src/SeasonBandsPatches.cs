/*
 * Harmony postfixes recolour the level-select screen and each level card with bands taken from the
 * level's themed surfaces. The screen uses each theme's preview-container sprite and the cards use
 * its corner sprite, both passed through SeasonBands.Stronger and SeasonBands.Apply, with themes
 * looked up by surface in levelSelectUiElementValues.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Levels;
using HarmonyLib;
using Menus;
using Menus.UI;
using UnityEngine;
using UnityEngine.UI;
using World;
using WorldSurface = World.Surface;

namespace LanleVo.MapKit.Loader;

[HarmonyPatch(typeof(LevelSelect), "UpdateSelectedLevel")]
internal static class SeasonBandsScreenPatch
{
    private static void Postfix(LevelSelect __instance, Level ____level)
    {
        var themes = __instance.levelSelectUiElementValues;
        var bands = SeasonBands.Themed(____level, themes);
        SeasonBands.Apply(__instance.surfaceSprite, bands
            .Select(s => (themes[s].meshPreviewContainerSprite,
                          SeasonBands.Stronger(themes[s].meshPreviewContainerSpriteColor, themes[s].accentColor),
                          themes[s].meshPreviewContainerSpriteTiling)).ToList());
        // The difficulty icons cycle through the band colours.
        if (bands.Count >= 2 && ____level != null && __instance.difficultyIconContainers != null)
        {
            // The loop stops at whichever is smaller, the icon count or the difficulty; with two
            // bands and difficulty 3, icons 0, 1 and 2 take bands 0, 1 and 0.
            for (var d = 0; d < __instance.difficultyIconContainers.Length && d < ____level.difficulty; d++)
            {
                var colour = themes[bands[d % bands.Count]].accentColor;
                __instance.difficultyIconContainers[d].color = colour;
                // The contents array is checked on its own because it can be null or shorter than
                // the containers.
                if (__instance.difficultyIconContents != null && d < __instance.difficultyIconContents.Length)
                    __instance.difficultyIconContents[d].color = colour;
            }
        }
    }
}

[HarmonyPatch(typeof(LevelSelectElement), "Init")]
internal static class SeasonBandsCardPatch
{
    private static void Postfix(LevelSelectElement __instance, Level level, LevelSelect levelSelect, bool isLocked)
    {
        // Without a LevelSelect there is no theme table, so the card keeps what Init gave it.
        if (levelSelect == null) return;
        var themes = levelSelect.levelSelectUiElementValues;
        // A locked card hands Apply an empty band list instead of its level's surfaces.
        var bands = isLocked ? new List<WorldSurface>() : SeasonBands.Themed(level, themes);
        SeasonBands.Apply(__instance.surfaceSprite, bands
            .Select(s => (themes[s].cornerSprite,
                          SeasonBands.Stronger(themes[s].cornerSpriteColor, themes[s].accentColor),
                          themes[s].cornerSpriteTiling)).ToList());
    }
}
