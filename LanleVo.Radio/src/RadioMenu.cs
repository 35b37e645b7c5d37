/*
 * Runs a single persistent on-screen window for choosing radio or horn sounds for a locally owned
 * driver. F8, ToggleRadio or the window's buttons flip RadioOpen, and Update reacts to it each
 * frame: while open it unlocks the cursor, rebuilds the window when needed, and drives a
 * RadioAudioGrid from arrow keys, d-pad or left stick. Every Build destroys and recreates the
 * whole window. Close restores the cursor saved on opening and records the frame. BlockLobbyInput
 * combines RadioOpen, that frame and swallowCloseButton, so the press that closes the window does
 * not also reach the lobby.
 */
using System; using System.Collections.Generic; using System.Linq;
using Game; using Player; using Sounds;
using UnityEngine; using UnityEngine.UI; using UnityEngine.EventSystems; using Unity.Netcode;
using UnityEngine.Localization.Tables;
using UnityEngine.InputSystem; using UnityEngine.InputSystem.UI;
using TMPro;
namespace LanleVo.Radio;
public sealed class RadioMenu:MonoBehaviour{
 /// <summary>
 /// Update tears the window down on every frame where this is false, so clearing it is enough to
 /// close.
 /// </summary>
 internal static bool RadioOpen;
 /// <summary>
 /// Starts far enough back that frameCount &lt;= closedFrame+1 is false from the first frame; after
 /// a close on frame 100 it blocks frames 100 and 101.
 /// </summary>
 private static int closedFrame=-10;
 /// <summary>
 /// Set when Escape or B closes the window and kept until both are released, so holding the button
 /// keeps lobby input blocked.
 /// </summary>
 private static bool swallowCloseButton;
 /// <summary>
 /// savedCursor tells whether oldVisible and oldLock hold the cursor state from before opening;
 /// nextMove is the unscaled time before which held directions do not step the grid again.
 /// </summary>
 static RadioMenu instance;GameObject root,ownedEvents;PlayerData player;int driverIndex;bool horn;bool savedCursor,oldVisible;CursorLockMode oldLock;RadioAudioGrid grid;float nextMove;
 internal static bool BlockLobbyInput=>RadioOpen||Time.frameCount<=closedFrame+1||(swallowCloseButton&&((Keyboard.current!=null&&Keyboard.current.escapeKey.isPressed)||(Gamepad.current!=null&&Gamepad.current.buttonEast.isPressed)));
 /// <summary>
 /// Calling it again does nothing while an instance exists; the object survives scene loads.
 /// </summary>
 internal static void StartUi(){if(instance)return;var o=new GameObject("Slip & Skid Radio interface");DontDestroyOnLoad(o);instance=o.AddComponent<RadioMenu>();}
 internal static void StopUi(){RadioOpen=false;if(instance)Destroy(instance.gameObject);instance=null;}
 internal static void ToggleRadio(){RadioOpen=!RadioOpen;}
 void Update(){
  // Cleared before the close check below, so a fresh press on a later frame can set it again.
  var kb=Keyboard.current;if(swallowCloseButton&&((kb==null||!kb.escapeKey.isPressed)&&(Gamepad.current==null||!Gamepad.current.buttonEast.isPressed)))swallowCloseButton=false;
  // F8 is read before the plugin check, so it toggles even while the window cannot be shown.
  if(kb!=null&&kb.f8Key.wasPressedThisFrame)ToggleRadio();
  if(!RadioPlugin.Instance){Close();return;}
  if(!RadioOpen){Close();return;}
  // The cursor state is captured only once per opening, before it is forced visible and unlocked,
  // and Close puts it back.
  if(!savedCursor){oldVisible=Cursor.visible;oldLock=Cursor.lockState;savedCursor=true;}Cursor.visible=true;Cursor.lockState=CursorLockMode.None;
  // Rebuild when there is no window yet, when the shown driver was destroyed or lost ownership, or
  // when a driver has joined since a build without one; Build then picks a valid owned driver again.
  if(!root||(player is not null||RadioGame.Players.Any(p=>p&&p.IsOwner))&&!(player&&player.IsOwner))Build();
  var pad=Gamepad.current;
  // Closing here returns at once, so the same frame cannot also move or select in the grid.
  if((kb!=null&&kb.escapeKey.wasPressedThisFrame)||(pad!=null&&pad.buttonEast.wasPressedThisFrame)){swallowCloseButton=true;RadioOpen=false;Close();return;}
  // The shoulder buttons flip between the Radio and Horn tabs through a full rebuild.
  if(pad!=null&&(pad.leftShoulder.wasPressedThisFrame||pad.rightShoulder.wasPressedThisFrame)){horn=!horn;Build();}
  if(grid){Vector2 direction=Vector2.zero;
   if(kb!=null)direction=new Vector2((kb.rightArrowKey.isPressed?1:0)-(kb.leftArrowKey.isPressed?1:0),(kb.upArrowKey.isPressed?1:0)-(kb.downArrowKey.isPressed?1:0));
   // Keyboard wins; the d-pad is used next, and the stick only when the d-pad is below 0.3 squared
   // magnitude, about 0.55 in length.
   if(pad!=null&&direction==Vector2.zero){direction=pad.dpad.ReadValue();if(direction.sqrMagnitude<0.3f)direction=pad.leftStick.ReadValue();}
   // Releasing resets nextMove to 0, so a new press moves at once, while a held direction steps
   // every 0.18 seconds.
   if(direction.sqrMagnitude<0.3f)nextMove=0;else if(Time.unscaledTime>=nextMove){nextMove=Time.unscaledTime+0.18f;
    // The larger axis wins; an exact diagonal such as (0.7, 0.7) counts as vertical because the
    // test is strict.
    if(Mathf.Abs(direction.x)>Mathf.Abs(direction.y)){if(direction.x>0)grid.MoveRight();else grid.MoveLeft();}else if(direction.y>0)grid.MoveUp();else grid.MoveDown();}
   if((kb!=null&&kb.enterKey.wasPressedThisFrame)||(pad!=null&&pad.buttonSouth.wasPressedThisFrame))grid.Select();}
 }
 /// <summary>
 /// Hiding first takes the window off screen right away, since Destroy only happens at the end of
 /// the frame; the grid lives under root, so its reference is dropped too.
 /// </summary>
 void ClearRoot(){if(root){root.SetActive(false);Destroy(root);root=null;}grid=null;}
 void Close(){ClearRoot();if(ownedEvents){Destroy(ownedEvents);ownedEvents=null;}
  // Runs on every closed frame, but only the first one after an opening restores the cursor and
  // stamps closedFrame.
  if(savedCursor){closedFrame=Time.frameCount;Cursor.visible=oldVisible;Cursor.lockState=oldLock;savedCursor=false;}}
 void Build(){
  ClearRoot();
  // An EventSystem with default input actions is created only when the scene has none, and it is
  // kept across rebuilds until Close.
  if(!EventSystem.current&&!ownedEvents){ownedEvents=new GameObject("Radio input",typeof(EventSystem),typeof(InputSystemUIInputModule));ownedEvents.transform.SetParent(transform,false);ownedEvents.GetComponent<InputSystemUIInputModule>().AssignDefaultActions();}
  root=new GameObject("Radio and Horn window",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));root.transform.SetParent(transform,false);
  var canvas=root.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=250;
  // With a 1080-high reference and match set to 1, the window scales with screen height alone.
  var scaler=root.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1920,1080);scaler.matchWidthOrHeight=1;
  var panel=new GameObject("Audio customisations",typeof(RectTransform),typeof(Image));panel.transform.SetParent(root.transform,false);
  var rt=(RectTransform)panel.transform;rt.pivot=rt.anchorMin=rt.anchorMax=new Vector2(.5f,.5f);rt.sizeDelta=new Vector2(620,830);panel.GetComponent<Image>().color=new Color(.83f,.85f,.93f,.99f);
  Text(panel.transform,"SLIP & SKID AUDIO",18,12,470,36,26);
  Button(panel.transform,"Close",496,10,106,()=>{RadioOpen=false;Close();});
  Button(panel.transform,"Radio",18,60,285,()=>{horn=false;Build();});Button(panel.transform,"Horn",315,60,287,()=>{horn=true;Build();});
  // player is reset so that, when no owned driver exists, Update rebuilds only once one joins.
  var drivers=RadioGame.Players.Where(p=>p&&p.IsOwner).ToArray();player=null;
  if(drivers.Length==0){Text(panel.transform,"Join a lobby to choose your sounds.\nRadio and Horn tabs are also added to the car customisation panel.",24,180,572,220,26);return;}
  // The index is clamped when drivers leave; going from three drivers to one turns index 2 into 0.
  driverIndex=Mathf.Clamp(driverIndex,0,drivers.Length-1);player=drivers[driverIndex];
  // The switch button cycles drivers; with two drivers, index 1 wraps to 0.
  Button(panel.transform,"Driver: "+player.DisplayNameRaw+" (switch)",18,108,584,()=>{driverIndex=(driverIndex+1)%drivers.Length;Build();});
  // The container stays inactive until Initialize has run, so the grid is set up before it becomes
  // enabled.
  var container=new GameObject("Audio tiles",typeof(RectTransform));container.SetActive(false);container.transform.SetParent(panel.transform,false);
  // The grid fills the panel minus 12 on each side, 34 at the bottom and 156 at the top, below the
  // header buttons.
  var box=(RectTransform)container.transform;box.anchorMin=Vector2.zero;box.anchorMax=Vector2.one;box.offsetMin=new Vector2(12,34);box.offsetMax=new Vector2(-12,-156);
  grid=container.AddComponent<RadioAudioGrid>();grid.Initialize(player,horn,null);container.SetActive(true);
  Text(panel.transform,"LB/RB: tabs  ·  Directions: move  ·  A/Enter: select  ·  B/Esc/F8: close",18,804,584,24,15);
 }
 static TMP_Text Text(Transform parent,string value,float x,float y,float width,float height,int size){
  // Rich text is off, so player names show literally, and raycasts are off, so labels never block
  // button clicks.
  var t=new GameObject("Audio text",typeof(RectTransform)).AddComponent<TextMeshProUGUI>();t.transform.SetParent(parent,false);t.font=TMP_Settings.defaultFontAsset;t.text=value;t.fontSize=size;t.color=new Color(.3f,.34f,.48f);t.richText=false;t.raycastTarget=false;
  Place(t.rectTransform,x,y,width,height);return t;}
 /// <summary>
 /// Top-left anchoring with y measured downward: y=60 becomes an anchored y of -60.
 /// </summary>
 static void Place(RectTransform rect,float x,float y,float width,float height){rect.pivot=rect.anchorMin=rect.anchorMax=new Vector2(0,1);rect.anchoredPosition=new Vector2(x,-y);rect.sizeDelta=new Vector2(width,height);}
 static void Button(Transform parent,string title,float x,float y,float width,Action action){
  var go=new GameObject(title,typeof(RectTransform),typeof(Image),typeof(Button));go.transform.SetParent(parent,false);Place((RectTransform)go.transform,x,y,width,38);
  // Automatic UI navigation is switched off, so directional input reaches only the grid.
  go.GetComponent<Image>().color=new Color(.96f,.96f,1);go.GetComponent<Button>().navigation=new Navigation{mode=Navigation.Mode.None};
  go.GetComponent<Button>().onClick.AddListener(()=>action());Text(go.transform,title,8,2,width-16,34,21).alignment=TextAlignmentOptions.Center;}
 void OnDisable(){RadioOpen=false;Close();}
 /// <summary>
 /// instance is cleared only if it still points here.
 /// </summary>
 void OnDestroy(){RadioOpen=false;Close();if(instance==this)instance=null;}
}
