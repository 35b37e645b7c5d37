/*
 * Plugin entry point: Awake creates the audio service, starts the menu and applies Harmony
 * patches. Each Update rebinds to the current NetworkManager and ticks the audio. During a race,
 * every 0.1 seconds it builds a packet for each locally owned driver with a controller, applies it
 * locally and sends it as length-prefixed JSON: the host to every other client, a client to the
 * host. Receive checks, clamps and applies incoming packets, and the host relays them to the
 * remaining clients. OnDestroy undoes all of this.
 */
using System; using System.IO; using System.Text; using System.Linq;
using BepInEx; using HarmonyLib; using UnityEngine; using Unity.Collections; using Unity.Netcode; using Game; using Player; using Sounds;
namespace LanleVo.Radio;
[BepInPlugin("lanlevo.radio","Slip & Skid Radio","0.4.3")]
public sealed class RadioPlugin:BepInEx.Unity.Mono.BaseUnityPlugin{
 internal static RadioPlugin Instance;internal RadioAudioService Radio;NetworkManager network;Harmony harmony;float nextFrame;
 /// <summary>
 /// Both peers register this message name; Bind and OnDestroy unregister it.
 /// </summary>
 const string Channel="lanlevo.radio.v2";
 internal float VolumeCap=>1;
 internal bool Racing=>RadioGame.IsState(GameManager.GameState.Racing);
 internal bool HasActiveNetwork=>network&&network.IsListening;
 /// <summary>
 /// Matches the networked playerIndex; returns null when no live player has it.
 /// </summary>
 internal static PlayerData Player(int id)=>RadioGame.Players.FirstOrDefault(p=>p&&p.playerIndex.Value==id);
 internal void Note(string msg){Logger.LogInfo(msg);}
 void Awake(){Instance=this;Radio=new RadioAudioService(this);RadioMenu.StartUi();harmony=new Harmony("lanlevo.radio.horn");harmony.PatchAll(typeof(RadioPlugin).Assembly);Note("Radio 0.4.3 local race-music override loaded with MP3/WAV support: Radio / Horn tabs in car customisations; F8 opens the audio window");}
 void Update(){Bind();Radio.Tick();if(!network||!Racing||Time.unscaledTime<nextFrame)return;nextFrame=Time.unscaledTime+.1f;
  // Throttle counts as pressed above 0.05 acceleration.
  foreach(var p in RadioGame.Players.Where(x=>x&&x.IsOwner&&x.controller)){var packet=new RadioPacket{player=p.playerIndex.Value,clip=Radio.Hash(p),hornClip=Radio.HornHash(p),hornSequence=Radio.HornSequence(p.playerIndex.Value),volume=Radio.Volume(p),restart=Radio.Restart(p),playbackMode=Radio.PlaybackMode(p),throttle=p.controller.Acceleration>.05f};Radio.Frame(packet);var bytes=Encoding.UTF8.GetBytes(JsonUtility.ToJson(packet));
   // The buffer holds a 4-byte length and the JSON bytes, with slack; it is disposed at the end of
   // each loop pass.
   using var writer=new FastBufferWriter(bytes.Length+8,Allocator.Temp);int length=bytes.Length;writer.WriteValueSafe(in length);writer.WriteBytesSafe(bytes);
   if(network.IsServer){foreach(var id in network.ConnectedClientsIds)if(id!=network.LocalClientId)network.CustomMessagingManager.SendNamedMessage(Channel,id,writer,NetworkDelivery.ReliableSequenced);}else network.CustomMessagingManager.SendNamedMessage(Channel,NetworkManager.ServerClientId,writer,NetworkDelivery.ReliableSequenced);}
 }
 /// <summary>
 /// Returns when still bound to the same usable manager.
 /// </summary>
 void Bind(){var current=NetworkManager.Singleton;if(current==network&&current&&current.IsListening&&current.CustomMessagingManager!=null)return;
  // With nothing bound and nothing usable, there is nothing to change.
  if(!network&&(!current||!current.IsListening||current.CustomMessagingManager==null))return;
  if(network&&network.CustomMessagingManager!=null)network.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
  network=current&&current.IsListening&&current.CustomMessagingManager!=null?current:null;
  // Playback is stopped on every rebind, including a plain unbind.
  if(network)network.CustomMessagingManager.RegisterNamedMessageHandler(Channel,Receive);Radio.Stop();}
 /// <summary>
 /// Lengths outside 0 to 4096 are dropped, as are packets from a sender Accept rejects; volume is
 /// clamped to 0..1 and mode to 0..2 before use.
 /// </summary>
 void Receive(ulong sender,FastBufferReader reader){try{reader.ReadValueSafe(out int length);if(length<0||length>4096)return;byte[] bytes=new byte[length];reader.ReadBytesSafe(ref bytes,length);var packet=JsonUtility.FromJson<RadioPacket>(Encoding.UTF8.GetString(bytes));if(packet==null)return;var p=Player(packet.player);if(!network||!p||!RadioNetworkRules.Accept(network.IsServer,sender,NetworkManager.ServerClientId,p.OwnerClientId))return;packet.volume=Mathf.Clamp01(packet.volume);packet.playbackMode=Mathf.Clamp(packet.playbackMode,0,2);Radio.Frame(packet);
   // The host forwards the original bytes to every client except the sender and itself; any
   // failure is logged as a warning.
   if(network.IsServer){using var writer=new FastBufferWriter(length+8,Allocator.Temp);writer.WriteValueSafe(in length);writer.WriteBytesSafe(bytes);foreach(var id in network.ConnectedClientsIds)if(id!=sender&&id!=network.LocalClientId)network.CustomMessagingManager.SendNamedMessage(Channel,id,writer,NetworkDelivery.ReliableSequenced);}}catch(Exception exception){Logger.LogWarning($"Radio message rejected: {exception.Message}");}}
 void OnDestroy(){if(network&&network.CustomMessagingManager!=null)network.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);harmony?.UnpatchSelf();RadioMenu.StopUi();Radio?.Dispose();RadioIcons.Dispose();if(Instance==this)Instance=null;}
}
