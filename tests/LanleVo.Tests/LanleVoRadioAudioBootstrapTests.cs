/*
 * Builds a small UnityEngine.AudioModule assembly with Mono.Cecil, in which AudioClip.GetName and
 * AudioSource.Pause exist as internal calls. It then runs the preloader patchers from the BepInEx
 * patcher folder over that assembly and checks the internal-call methods they add, including
 * SetData's parameter types. A second run must report no file and leave the bytes unchanged, so
 * the patch applies only once.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Preloader.Core.Patching;
using Mono.Cecil;
using Xunit;

namespace LanleVo.Tests
{
    [Collection("Host")]
    public class LanleVoRadioAudioBootstrapTests
    {
        [Fact]
        public void RestoresMissingAudioBindingsOnceThroughThePreloader()
        {
            // A fresh temp folder holds the module, so the game's own managed folder is never
            // touched.
            string managed = Directory.CreateTempSubdirectory("lanlevo-managed-").FullName, file = Path.Combine(managed, "UnityEngine.AudioModule.dll");
            using (var module = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("UnityEngine.AudioModule", new System.Version(1, 0)), "UnityEngine.AudioModule", ModuleKind.Dll))
            {
                foreach (var (type, method) in new[] { ("AudioClip", "GetName"), ("AudioSource", "Pause") })
                {
                    var t = new TypeDefinition("UnityEngine", type, TypeAttributes.Public, module.MainModule.TypeSystem.Object);
                    // Declared as internal calls with no body, like Unity's native bindings.
                    t.Methods.Add(new MethodDefinition(method, MethodAttributes.Public, module.MainModule.TypeSystem.Void) { ImplAttributes = MethodImplAttributes.InternalCall });
                    module.MainModule.Types.Add(t);
                }
                module.Write(file);
            }

            // PatchAll returns the files it changed. Here that must be exactly this one module.
            Assert.Equal(new[] { file }, AssemblyPatcher.PatchAll(Paths.PatcherPluginPath, managed));
            using (var patched = AssemblyDefinition.ReadAssembly(file))
            {
                var clip = patched.MainModule.GetType("UnityEngine.AudioClip");
                var added = new[] { "Construct_Internal", "CreateUserSound", "SetData" }.Select(n => clip.Methods.Single(m => m.Name == n))
                    .Append(patched.MainModule.GetType("UnityEngine.AudioSource").Methods.Single(m => m.Name == "UnPause"));
                Assert.All(added, m => Assert.Equal(MethodImplAttributes.InternalCall, m.ImplAttributes));
                // SetData takes the clip itself, a float array and two ints, in that order.
                Assert.Equal(new[] { "UnityEngine.AudioClip", "System.Single[]", "System.Int32", "System.Int32" }, clip.Methods.Single(m => m.Name == "SetData").Parameters.Select(p => p.ParameterType.FullName));
            }

            var bytes = File.ReadAllBytes(file);
            // The second pass finds the methods already present, reports no file and leaves every
            // byte as before.
            Assert.Empty(AssemblyPatcher.PatchAll(Paths.PatcherPluginPath, managed));
            Assert.Equal(bytes, File.ReadAllBytes(file));
            Directory.Delete(managed, true);
        }
    }
}
