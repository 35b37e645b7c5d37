/*
 * Two small state holders: a mute flag for horns, and a pending horn load with its hash, owner
 * flag and time limit.
 */
using HarmonyLib;
using System.Security.Cryptography;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.UI;
using UI.UnlockableContentGrid;

namespace LanleVo.Radio;

internal sealed class HornMuteState
{
    internal bool mute;
}

internal sealed class HornLoadRequest
{
    internal string hash;
    internal bool localOwner;
    internal float deadline;
}
