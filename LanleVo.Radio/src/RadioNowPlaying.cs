/*
 * Shows a small status panel in the upper right for track changes, loading, preview and load
 * failures. The panel is created on first use and kept across scenes. Each message replaces the
 * text, shows the file name without its extension and sets an expiry time. Update then fades the
 * panel out over the last half second. A loading message stays fully visible until HideLoading.
 */
using System; using System.IO; using UnityEngine; using TMPro;
using UnityEngine.UI;
namespace LanleVo.Radio;
internal sealed class RadioNowPlaying:MonoBehaviour{
 /// <summary>
 /// expires is measured in unscaled time, so pausing or slowing the game does not change how long
 /// messages stay.
 /// </summary>
 static RadioNowPlaying instance;CanvasGroup group;TMP_Text label;float expires;bool loading;
 static RadioNowPlaying GetHud(){if(!instance){var go=new GameObject("Slip & Skid Radio Now Playing");DontDestroyOnLoad(go);instance=go.AddComponent<RadioNowPlaying>();instance.Build();}return instance;}
 static void Display(string title,string song,float duration,bool indefinite){
  var hud=GetHud();hud.loading=indefinite;hud.label.text="♫  "+title+"\n"+Path.GetFileNameWithoutExtension(song);hud.expires=Time.unscaledTime+duration;hud.group.alpha=1;}
 internal static void Show(string song,string driver){Display("NOW PLAYING",song,3.5f,false);}
 /// <summary>
 /// The zero duration has no effect while loading is set, because Update keeps alpha at 1.
 /// </summary>
 internal static void ShowLoading(string file){Display("LOADING AUDIO...",file,0,true);}
 internal static void ShowPreviewReady(string file){Display("PREVIEW READY",file,2.5f,false);}
 internal static void ShowLoadFailed(string file){Display("COULD NOT LOAD",file,3.5f,false);}
 /// <summary>
 /// Returns early unless a loading message is up, so other messages keep their time.
 /// </summary>
 internal static void HideLoading(){if(!instance||!instance.loading)return;instance.loading=false;instance.expires=Time.unscaledTime;instance.group.alpha=0;}
 void Build(){var canvasObject=new GameObject("Now Playing Canvas",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));
  canvasObject.transform.SetParent(transform,false);var canvas=canvasObject.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=210;
  // The raycaster is disabled so the panel never takes clicks.
  canvasObject.GetComponent<GraphicRaycaster>().enabled=false;var scaler=canvasObject.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1920,1080);
  var panel=new GameObject("Now Playing Panel",typeof(RectTransform),typeof(Image),typeof(CanvasGroup));panel.transform.SetParent(canvasObject.transform,false);
  // Anchored to the top-right corner, 28 units in from the right edge and 170 down.
  var rt=(RectTransform)panel.transform;rt.pivot=rt.anchorMin=rt.anchorMax=new Vector2(1,1);rt.anchoredPosition=new Vector2(-28,-170);rt.sizeDelta=new Vector2(340,76);
  var image=panel.GetComponent<Image>();image.color=new Color(.78f,.82f,.92f,.91f);image.raycastTarget=false;group=panel.GetComponent<CanvasGroup>();group.alpha=0;
  var textObject=new GameObject("Track Name",typeof(RectTransform),typeof(TextMeshProUGUI));label=textObject.GetComponent<TextMeshProUGUI>();label.transform.SetParent(panel.transform,false);
  var text=label.rectTransform;text.anchorMin=Vector2.zero;text.anchorMax=Vector2.one;text.offsetMin=new Vector2(16,8);text.offsetMax=new Vector2(-16,-7);
  label.font=TMP_Settings.defaultFontAsset;label.color=new Color(.24f,.29f,.44f);label.fontSize=19;label.enableWordWrapping=true;label.overflowMode=TextOverflowModes.Ellipsis;label.raycastTarget=false;
 }
 /// <summary>
 /// alpha is twice the time left, clamped: a 3.5-second message stays solid for 3 seconds, and with
 /// 0.25 seconds left it is at 0.5.
 /// </summary>
 void Update(){if(!group)return;if(loading){group.alpha=1;return;}float remaining=expires-Time.unscaledTime;group.alpha=Mathf.Clamp01(remaining*2);}
 void OnDestroy(){if(instance==this)instance=null;}
}
