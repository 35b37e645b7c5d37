/*
 * Adds method declarations to Unity's AudioClip and AudioSource type definitions with Mono.Cecil
 * before the audio module loads. Each TargetType entry point receives the loaded type and hands it
 * to a static helper, whose boolean result reports whether the type was changed. A method is added
 * only when no matching one exists; the new one has no body and copies its implementation
 * attributes from an existing method of the same type.
 */
using System;
using System.Linq;
using BepInEx.Preloader.Core.Patching;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace LanleVo.Radio.AudioBootstrap
{
    [PatcherPluginInfo("lanlevo.radio.audio", "Slip & Skid Radio Audio Bootstrap", "0.1.0")]
    public sealed class RadioAudioPatcher : BasePatcher
    {
	[TargetType("UnityEngine.AudioModule.dll", "UnityEngine.AudioClip")]
	public bool RestoreAudioClip( TypeDefinition clip ) { return RestoreClipBindings( clip ); }
		[TargetType("UnityEngine.AudioModule.dll", "UnityEngine.AudioSource")]
		public bool RestoreAudioSource(TypeDefinition source){ return RestoreSourceBindings(source); }

		public static bool RestoreSourceBindings(TypeDefinition source){
			// Skipping an existing parameterless instance UnPause keeps repeated runs from adding
			// a duplicate.
			if(source.Methods.Any(m=>m.Name=="UnPause"&&!m.IsStatic&&m.Parameters.Count==0))return false;
			// First throws if the type has no method named Pause.
			var m=new MethodDefinition("UnPause",MethodAttributes.Public|MethodAttributes.HideBySig,source.Module.TypeSystem.Void){ImplAttributes=source.Methods.First(mm=>mm.Name=="Pause").ImplAttributes};
			source.Methods.Add(m);
			return true;
		}
		public static bool RestoreClipBindings( TypeDefinition clip ) {
            bool changed = false;
            var ts = clip.Module.TypeSystem;
            // The |= operator, unlike ||, still runs every later Add after one returns true.
            changed |= Add( clip, "Construct_Internal", true, clip );
            changed |= Add( clip, "CreateUserSound", false, ts.Void, ts.String, ts.Int32, ts.Int32, ts.Int32, ts.Boolean );
            changed |= Add( clip, "SetData", true, ts.Boolean, clip, new ArrayType(ts.Single), ts.Int32, ts.Int32 );
            return changed;
        }

        private static bool Add(TypeDefinition type, string name, bool isStatic, TypeReference result, params TypeReference[] parameters)
        {
            // Matching compares static-ness and parameter type full names in order; the return
            // type is ignored.
            if (type.Methods.Any(m => m.Name == name && m.IsStatic == isStatic && m.Parameters.Select(p=>p.ParameterType.FullName).SequenceEqual(parameters.Select(p=>p.FullName))))
                return false;
	            var m = new MethodDefinition(name, MethodAttributes.Private | (isStatic ? MethodAttributes.Static : 0) | MethodAttributes.HideBySig, result) { ImplAttributes = type.Methods.First(mm => mm.Name == "GetName").ImplAttributes };
	            for (int i = 0; i < parameters.Length; i++) m.Parameters.Add(new ParameterDefinition("arg" + i, ParameterAttributes.None, parameters[i]));
            type.Methods.Add(m);
            return true;
        }
    }
}
