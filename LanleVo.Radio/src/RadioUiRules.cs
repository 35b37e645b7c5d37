/*
 * Index arithmetic for moving a selection across UI items laid out row by row in a grid, and for
 * finding an item by reference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Player;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Localization;
namespace LanleVo.Radio;
internal static class RadioUiRules {
  internal static int Move(int index,int count,int columns,int dx,int dy) {
    if(count<=0)return 0; if(columns<1)throw new ArgumentOutOfRangeException("columns");
    index=Math.Max(0,Math.Min(count-1,index));
    // A horizontal move wins over dy and steps through the flat index, so it crosses row ends.
    if(dx!=0)return Math.Max(0,Math.Min(count-1,index+Math.Sign(dx)));
    var row=index/columns;var rows=(count-1)/columns;
    var next=Math.Max(0,Math.Min(rows,row+Math.Sign(dy)));
    // With count 7, columns 3 and index 5, a move of dy=1 gives row 2, then 2*3+2=8, clamped to 6.
    return Math.Min(count-1,next*columns+(index%columns));
  }
  internal static int IndexOf<T>(IList<T> items,T owned) where T:class {
    // With T limited to classes, == compares references, so an equal but distinct object is not
    // found; a null list or item gives -1.
    if(items==null||owned==null)return -1; for(var i=0;i<items.Count;i++)if(items[i]==owned)return i; return -1;
  }
}
