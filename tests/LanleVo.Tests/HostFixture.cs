// The one host of a test run: a temp game folder with the patchers run and the plug-ins loaded once, as the example does.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Unity.Mono.Bootstrap;
using LanleVo.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanleVo.Tests
{
    public sealed class HostFixture : IDisposable
    {
        public HostFixture()
        {
            Host = new Host(Directory.CreateTempSubdirectory("lanlevo-game-").FullName);
            Host.Start();
        }

        public Host Host { get; }

        public string Log => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));

        public object Plugin(string guid) => UnityChainloader.Instance.Plugins.TryGetValue(guid, out var info) ? info.Instance : null;

        // A type of a part loaded from the game folder (the tests do not reference the parts).
        public Type PartType(string fullName) => AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic && a.Location.StartsWith(Host.GameRoot)).Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);

        public void Dispose()
        {
            try { Directory.Delete(Host.GameRoot, true); }
            catch (Exception) { }
        }
    }

    [CollectionDefinition("Host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
