/*
 * RadioPacket carries one driver's radio and horn state as public fields for JsonUtility.
 * RadioNetworkRules.Accept lets the server take packets only from the driver's owning client, and
 * clients only from the server.
 */
using System; using System.IO; using System.Text; using System.Linq;
using BepInEx; using HarmonyLib; using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.InputSystem; using UnityEngine.InputSystem.UI;
using Unity.Collections; using Unity.Netcode; using UnityEngine.Localization.Tables;
using Game; using Player; using Sounds;
namespace LanleVo.Radio;
[Serializable]public sealed class RadioPacket{
 public int player;public int hornSequence;public string clip;public string hornClip;public bool throttle;public bool restart;public int playbackMode;public float volume;}
internal static class RadioNetworkRules{
 internal static bool Accept(bool server,ulong sender,ulong serverId,ulong owner)=>server?sender==owner:sender==serverId;
}
