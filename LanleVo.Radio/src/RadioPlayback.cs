/*
 * Holds one car's radio playback: the split-screen player, track hash, held, owner and announced
 * flags, seconds played, and audio sources.
 */
using HarmonyLib;
using System.Security.Cryptography;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;

namespace LanleVo.Radio;

internal sealed class RadioPlayback
{
    internal Sounds.SplitScreenAudio.SplitScreenAudioPlayer player;
    internal string hash;
    internal bool held;
    internal bool localOwner;
    internal bool announced;
    internal float playedSeconds;
    internal AudioSource[] sources;
}
