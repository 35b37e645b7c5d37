/*
 * Mutes the game's own music while the radio is requested during a race outside the main menu, and
 * puts back each source's earlier mute state otherwise. On first use it finds the music player
 * type and its main and secondary AudioSource fields by reflection. While active, it rescans every
 * 0.2 seconds for new sources, and every Update it mutes each recorded source again and drops
 * destroyed ones. Restore writes back the saved values and empties the record.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using UnityEngine; using UnityEngine.SceneManagement;
namespace LanleVo.Radio;
internal sealed class RadioMusicSuppression{
 readonly RadioPlugin plugin;Type playerType;FieldInfo mainField,secondaryField;bool lookedUpType;bool reportedMissingPlayer;float nextDiscovery;bool active;
 readonly Dictionary<AudioSource,bool> originalMute=new();
 internal RadioMusicSuppression(RadioPlugin owner){plugin=owner;}
 /// <summary>
 /// A null scene name counts as empty; "MainMenu" and names starting with "MainMenu_" match in any
 /// case.
 /// </summary>
 static bool IsMainMenu(){var name=SceneManager.GetActiveScene().name??"";
  return name.Equals("MainMenu",StringComparison.OrdinalIgnoreCase)||name.StartsWith("MainMenu_",StringComparison.OrdinalIgnoreCase);}
 internal void Update(bool requested){
  if(!requested||!plugin.Racing||IsMainMenu()){if(active||originalMute.Count>0)Restore();active=false;return;}
  // The first active frame after a pause scans at once instead of waiting out the old timer.
  if(!active)nextDiscovery=0;
  active=true;if(Time.unscaledTime>=nextDiscovery){nextDiscovery=Time.unscaledTime+.2f;DiscoverMusicSources();}
  // Iterates a copy because destroyed sources are removed from the dictionary inside the loop.
  foreach(var source in originalMute.Keys.ToArray()){if(source)source.mute=true;else originalMute.Remove(source);}
 }
 void DiscoverMusicSources(){
  if(!lookedUpType){lookedUpType=true;
   playerType=AppDomain.CurrentDomain.GetAssemblies().Select(assembly=>assembly.GetType("Sounds.SplitScreenAudio.SplitScreenAudioMusicPlayer",false))
    .FirstOrDefault(type=>type!=null);
   if(playerType!=null){mainField=playerType.GetField("mainAudioSource",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);
    secondaryField=playerType.GetField("secondaryAudioSource",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);}}
  // A missing type or fields is logged just once, and no sources are touched.
  if(playerType==null||(mainField==null&&secondaryField==null)){if(!reportedMissingPlayer){reportedMissingPlayer=true;plugin.Note("Radio: game music player not found; leaving original music unchanged.");}return;}
  // The scene check skips player objects not placed in a scene, which FindObjectsOfTypeAll also
  // returns.
  foreach(var sourcePlayer in Resources.FindObjectsOfTypeAll(playerType)){if(sourcePlayer is Component player&&player&&player.gameObject.scene.IsValid()){
   Watch(mainField?.GetValue(player) as AudioSource);Watch(secondaryField?.GetValue(player) as AudioSource);}}
 }
 /// <summary>
 /// Only the first sighting stores the mute value, so later scans never record the forced mute as
 /// original.
 /// </summary>
 void Watch(AudioSource source){if(!source||originalMute.ContainsKey(source))return;originalMute[source]=source.mute;source.mute=true;}
 internal void Restore(){foreach(var pair in originalMute){if(pair.Key)pair.Key.mute=pair.Value;}originalMute.Clear();active=false;}
}
