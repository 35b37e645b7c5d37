/*
 * Lists the rarity levels a card can take, from Common through Unique, plus Off.
 */
using BepInEx.Configuration;
using Obstacles;
using Unity.Netcode;
using UnityEngine;

namespace LanleVo.CardKit
{
    /// <summary>How common a card is.</summary>
    public enum CardRarity
    {
        /// <summary>
        /// Common is zero, so an unset CardRarity field reads as Common.
        /// </summary>
        Common,
        Uncommon,
        Rare,
        UltraRare,
        Legendary,
        Unique,
        Off,
    }
}
