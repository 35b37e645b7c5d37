/*
 * Lists card rarities in order, Off first (value 0, the enum's default) up to Unique.
 */
using HarmonyLib;
using Obstacles;
using Unity.Netcode;
using UnityEngine;

namespace LanleVo.CustomContent
{
    internal enum CardRarity
    {
        Off,
        Common,
        Uncommon,
        Rare,
        UltraRare,
        Legendary,
        Unique,
    }
}
