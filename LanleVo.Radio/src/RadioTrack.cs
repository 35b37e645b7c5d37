/*
 * A loaded audio clip together with its file name, path and content hash.
 */
using HarmonyLib;
using System.Security.Cryptography;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;

namespace LanleVo.Radio;

internal sealed class RadioTrack
{
    internal string file;
    internal string path;
    internal string hash;
    internal AudioClip clip;
}
