using System.Collections;
using System.Linq;
using Game.Levels;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx.Logging;
using HarmonyLib;
using Obstacles;
using World;
using Player;
using System.Reflection;
using System;
using System.IO;
using Object = UnityEngine.Object;
using System.Collections.Generic;

namespace LanleVo.MoreMaps{
 internal static class Probe{
  internal static void Run(){
   // Destroyed or missing levels are skipped by Unity's bool conversion.
   foreach(Level l in LevelManager.instance.levels.Where(l=>l)){
    var m=l.previewMeshes??new Level.LevelPreviewMesh[0]; Plugin.Log.LogInfo($"Probe: level '{l.name}' preview {Tex(l.previewImage)} thumb {Tex(l.thumbnailImage)} "+$"biome {(l.biomeSurface?l.biomeSurface.name:"-")} difficulty {l.difficulty} previewMeshes {m.Length}");
    foreach(var pm in m)Plugin.Log.LogInfo($"Probe:   mesh {(pm.mesh?$"{pm.mesh.name} v{pm.mesh.vertexCount} sub{pm.mesh.subMeshCount} bounds {pm.mesh.bounds.center:F1}/{pm.mesh.bounds.size:F1} readable {pm.mesh.isReadable}":"-")} "+$"renderer {(pm.renderer?pm.renderer.name:"-")} mats [{(pm.renderer?string.Join(",",pm.renderer.sharedMaterials.Select(m=>m?m.name+"/"+m.shader.name:"-")):"")}] "+$"surfaces [{string.Join(",",(pm.surfaces??new Surface[0]).Select(s=>s?s.name:"-"))}]");}
   var surfaces=SurfaceManager.instance? SurfaceManager.instance.surfaces:new Surface[0];
   for(int i=0;i<surfaces.Length;i++){var s=surfaces[i];if(!s)continue;Plugin.Log.LogInfo($"Probe: surface #{i} {s.name} friction {s.friction} accel {s.accelerationModifier} sticky {s.stickyness} drift {s.driftFriction} "+$"bounce {s.bouncyness} wet {s.wetness} mat {(s.effects?.material ? s.effects.material.name:"-")} "+$"modifiers [{string.Join(",",((s.carModifiers??new CarModifier[0]).Where(m=>m)).Select(m=>$"{m.name}:{m.GetType().Name}"))}]");
    foreach(var m in (s.carModifiers??new CarModifier[0]).Where(m=>m))Plugin.Log.LogInfo($"Probe:   {m.name}: "+string.Join(", ",m.GetType().GetFields().Select(f=>f.Name+"="+Describe(f.GetValue(m)))));}
   // FindObjectsOfTypeAll also returns inactive cars and prefab assets, not only scene instances.
   foreach(var c in Resources.FindObjectsOfTypeAll<SphereCarController>())Plugin.Log.LogInfo($"Probe: car '{c.name}' speed {c.speed} maxSpeed {c.maxSpeed} reverse {c.reverseSpeed} drift {c.driftSpeed} "+$"floorRay {c.floorRaycastDistance}");
  }
  /// A game value struct's or modifier value's fields as {Name=value} in field order; anything else by ToString.
  private static string Describe(object value){
   if(value==null)return "null";
   // && binds tighter than ||, so any ModifierValue type expands, whatever its namespace. Curve
   // fields are left out to keep the line short.
   var t=value.GetType();return t.IsValueType&&t.Namespace=="Game"||t.Name.StartsWith("ModifierValue")
    ?"{"+string.Join(" ",t.GetFields().Where(f=>f.FieldType!=typeof(AnimationCurve)).Select(f=>$"{f.Name}={f.GetValue(value)}"))+"}":value.ToString();
  }
  static string Tex(Texture t)=>t?$"{t.name} {t.width}x{t.height}":"-";

  internal static IEnumerator Gallery(string scene){
   var load=SceneManager.LoadSceneAsync(scene);while(!load.isDone)yield return null;
   // One more frame after loading lets the scene's Start methods run before the roots are read.
   yield return null;
   var root=SceneManager.GetActiveScene().GetRootGameObjects();var instances=new SortedDictionary<string,GameObject>(StringComparer.Ordinal);
   foreach(var r in root){var code=KitDump.Code(r.name);
    // Only root objects whose name equals their own kit code exactly and that carry a
    // LevelTileObject count as pieces; the sorted ordinal keys fix the sheet order.
    if(code==null||!r.GetComponent<LevelTileObject>()||r.name!=code)continue;
    bool flipped=Mathf.Abs(Mathf.DeltaAngle(r.transform.eulerAngles.x,270))<1;
    // Among copies that share a code, one turned to x≈270° always replaces one that is not;
    // otherwise the first copy in root order stays. The 1° margin absorbs float drift in
    // eulerAngles.
    if(!instances.TryGetValue(code,out var cur)||(flipped&&Mathf.Abs(Mathf.DeltaAngle(cur.transform.eulerAngles.x,270))>=1))instances[code]=r;}
   foreach(var r in root)if(r.GetComponentInChildren<LevelTileObject>(true)||r.name=="CollisionMesh")r.SetActive(false);//the kit behind the level, and the level's own collision hull
   // Rows round up, so 7 pieces need 2 rows of 6. With no pieces the atlas keeps one blank row.
   const int W=320,Per=6,H=320;int rows=Mathf.Max(1,(instances.Count+Per-1)/Per);
   var atlas=new Texture2D(W*Per,H*rows,TextureFormat.RGB24,false);
   var rt=new RenderTexture(W,W,24);var go=new GameObject("MoreMapsGalleryCamera");var cam=go.AddComponent<Camera>();cam.targetTexture=rt;cam.fieldOfView=40;
   int n=0;foreach(var kv in instances){
    // Each copy sits 600 units further along x, far from the level at 5000/500/5000, so it renders
    // on its own. It keeps the source rotation so the flipped pose holds.
    var inst=Object.Instantiate(kv.Value);inst.transform.SetPositionAndRotation(new Vector3(5000+n*600,500,5000),kv.Value.transform.rotation);
    var tiles=inst.GetComponentsInChildren<LevelTileObject>(true);
    for(int k=0;k<tiles.Length;k++)TrackBuilder.SetUpTile(tiles[k],$"gallery/{n}/{k}");//the game drops these straight into the track instead
    inst.SetActive(true);//LevelTileObject's awake draws the chunk material into the pieces
    // Waiting one frame lets Awake and the bounds settle before they are measured.
    yield return null;
    var b=new Bounds(inst.transform.position,Vector3.zero);foreach(var r in inst.GetComponentsInChildren<Renderer>())b.Encapsulate(r.bounds);
    // The floor of 5 keeps the camera distance and far plane usable for tiny or empty pieces.
    float span=Mathf.Max(b.size.x,b.size.y,b.size.z,5);
    Vector3 dir=(inst.transform.rotation*new Vector3(-0.6f,-1,0.9f)).normalized;//camera offset in the piece's own axes
    // The camera sits 1.6 spans back along the view direction, and the far plane at 4 spans covers
    // the whole piece.
    go.transform.position=b.center-dir*span*1.6f;go.transform.rotation=Quaternion.LookRotation(dir);cam.farClipPlane=span*4;
    // The previous active target is saved and restored so the read does not leave the global
    // target pointing at this texture.
    cam.Render();var active=RenderTexture.active;RenderTexture.active=rt;
    // Texture rows count up from the bottom, so the first six pieces go in the top row. With 13
    // pieces, rows is 3 and piece 7 lands at col 1, row 1.
    int col=n%Per,row=rows-1-n/Per;atlas.ReadPixels(new Rect(0,0,W,W),col*W,row*H);RenderTexture.active=active;
    var rot=kv.Value.transform.eulerAngles;
    Plugin.Log.LogInfo($"Gallery: {scene} #{n} {kv.Key} size {b.size:F0} rot ({rot.x:F0},{rot.y:F0},{rot.z:F0}) "+
     $"kids [{string.Join(",",kv.Value.GetComponentsInChildren<Transform>(true).Skip(1).Select(t=>t.name).Take(6))}] "+
     $"surfaces [{string.Join(",",kv.Value.GetComponentsInChildren<SurfaceInfo>(true).Select(s=>s.surface?s.surface.name.Replace("Surface",""):"-").Distinct())}]");
    Object.Destroy(inst);n++;}
   atlas.Apply();var file=Path.Combine(Plugin.Dir,$"gallery-{scene}.png");File.WriteAllBytes(file,Png.Encode(atlas.GetPixels32(),atlas.width,atlas.height,false));
   Plugin.Log.LogInfo($"Gallery: wrote {file} ({n} pieces)");Object.Destroy(go);Object.Destroy(rt);Object.Destroy(atlas);//the probe camera must not linger into a later scene's lighting/probe baking
  }

  //Renders spots of a game scene from four sides and from above; spec is scene:x,y,z;x,y,z;...
  internal static IEnumerator Snapshot(string spec){
   var parts=spec.Split(':');string scene=parts[0].Trim();
   // Numbers parse with the invariant culture, so the decimal point is always '.'. Points that do
   // not have exactly three parts are dropped, and blank entries are skipped. A spec without ':' throws.
   var points=parts[1].Split(';').Where(p=>p.Trim().Length>0).Select(p=>p.Split(',').Select(v=>float.Parse(v.Trim(),System.Globalization.CultureInfo.InvariantCulture)).ToArray()).Where(v=>v.Length==3).Select(v=>new Vector3(v[0],v[1],v[2])).ToList();
   yield return AutoDump.Load(scene);
   //Show the level's scenery and leave obstacle placement mode.
   var level=Object.FindObjectOfType<LevelDefinition>();if(level)AutoDump.ShowScenery(level);
   var obstacles=Object.FindObjectOfType<ObstacleLevelDefinition>();if(obstacles)obstacles.DisableObstaclePlacementMode();
   yield return null;
   var go=new GameObject("MoreMapsSnapshotCamera");var cam=go.AddComponent<Camera>();cam.enabled=false;cam.farClipPlane=2000;cam.fieldOfView=60;
   for(int i=0;i<points.Count;i++){var p=points[i];
    foreach(float yaw in new float[]{0,90,180,270}){//four sides
     var dir=Quaternion.Euler(0,yaw,0)*Vector3.forward;
     // The camera stands 45 units out and 18 units up on each side, looking back at the point.
     go.transform.position=p-dir*45+Vector3.up*18;go.transform.rotation=Quaternion.LookRotation(p-go.transform.position);
     yield return RenderTo(cam,Path.Combine(Plugin.Dir,$"snapshot-{scene}-{i}-{yaw:0}.png"));}
    go.transform.SetPositionAndRotation(p+Vector3.up*120,Quaternion.Euler(90,0,0));//and straight down from above
    yield return RenderTo(cam,Path.Combine(Plugin.Dir,$"snapshot-{scene}-{i}-top.png"));}
   Object.Destroy(go);
  }
  static IEnumerator RenderTo(Camera cam,string path){
   yield return new WaitForEndOfFrame();//wait for the frame to finish first
   // Every shot gets its own 800x600 texture, and the camera's target is cleared afterwards so it
   // does not keep drawing to a freed texture.
   var rt=new RenderTexture(800,600,24);cam.targetTexture=rt;cam.Render();
   RenderTexture.active=rt;var shot=new Texture2D(800,600,TextureFormat.RGB24,false);
   shot.ReadPixels(new Rect(0,0,800,600),0,0);RenderTexture.active=null;cam.targetTexture=null;
   File.WriteAllBytes(path,Png.Encode(shot.GetPixels32(),800,600,false));
   Object.Destroy(shot);Object.Destroy(rt);
   Plugin.Log.LogInfo($"Snapshot: wrote {path}");
  }
 }
}
