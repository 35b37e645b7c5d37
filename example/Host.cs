// The host's part (not a stand-in): lays out a game folder, runs the preloader patchers and the
// chainloader as BepInEx does, loads the game's main menu, then runs frames and typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Preloader.Core.Patching;
using BepInEx.Unity.Mono.Bootstrap;
using Mono.Cecil;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LanleVo.Example
{
    public sealed class Host
    {
#if DEBUG
        const string Configuration = "Debug";
#else
        const string Configuration = "Release";
#endif

        public Host(string gameRoot = null)
        {
            GameRoot = Path.GetFullPath(gameRoot ?? Path.Combine(AppContext.BaseDirectory, "game"));
            commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase)
            {
                ["frames"] = a => FrameDriver.RunUntil(() => Quit, a.Length > 0 ? int.Parse(a[0]) : 1),
                ["scene"] = a => { SceneManager.LoadScene(string.Join(" ", a)); FrameDriver.Run(1); },
                // A key ("F8", "Q", "Escape") or pad button ("buttonSouth", "dpad/up", "<Gamepad>/start") pressed for one frame.
                ["key"] = a => { Console.WriteLine("key: " + UnityEngine.InputSystem.InputDriver.Tap(a[0]).path); FrameDriver.Run(1); },
                // The game loop, one step per command (Game.GameFlow, the game stand-in).
                ["level"] = a => Console.WriteLine("level: " + Game.GameFlow.LoadLevel(string.Join(" ", a)).name),
                ["menu"] = a => Game.GameFlow.MainMenu(),
                ["lobby"] = a => Console.WriteLine("lobby: " + string.Join(", ", Game.GameFlow.Lobby(int.Parse(a[0]), a.Length > 1 ? int.Parse(a[1]) : 0).Select(p => p.DisplayNameRaw))),
                ["levels"] = a => Console.WriteLine("levels: " + string.Join(", ", Game.GameFlow.LevelSelect().elements.Select(e => e.level.name))),
                ["draft"] = a => Console.WriteLine("draft: " + string.Join(", ", Game.GameFlow.Draft().Select(d => d ? d.name : "-"))),
                ["place"] = a => Console.WriteLine("place: " + string.Join(", ", Game.GameFlow.Place().Select(o => o ? o.name : "-"))),
                ["race"] = a => { Game.GameFlow.Race(); Console.WriteLine("race: " + Game.GameFlow.Standings()); },
                ["scores"] = a => { Game.GameFlow.ScoreBoard(); Console.WriteLine("scores: " + Game.GameFlow.Standings()); },
                ["round"] = a => { Game.GameFlow.Round(); Console.WriteLine("round: " + Game.GameFlow.Standings()); },
                ["results"] = a => { Game.GameFlow.Results(); Console.WriteLine("results: " + Game.GameFlow.Standings()); },
                ["controls"] = a => Console.WriteLine("controls: " + string.Join(", ", Game.GameFlow.Controls(a.Length > 0 ? int.Parse(a[0]) : 0).Select(r => r.actionLabel.text + " = " + r.bindingLabel.text))),
                ["quit"] = a => quit = true,
            };
        }

        public string GameRoot { get; }
        readonly Dictionary<string, Action<string[]>> commands;
        bool quit;

        bool Quit => quit || Application.quitRequested;

        static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "LanleVo.sln"))) dir = dir.Parent;
                return dir?.FullName ?? throw new DirectoryNotFoundException("No LanleVo.sln above " + AppContext.BaseDirectory);
            }
        }

        public void Start()
        {
            LayOut();
            AssemblyPatcher.PatchAll(Paths.PatcherPluginPath, Paths.ManagedPath);
            UnityChainloader.Instance = new UnityChainloader();
            UnityChainloader.Instance.Execute();
            Game.GameFlow.Boot();
            SceneManager.LoadScene("MainMenu");
            FrameDriver.Run(10);
        }

        // BepInEx/{plugins,patchers,config,CustomMaps} and Managed; each built part's DLLs with the data
        // folders and pictures of its bin under plugins/LanleVo.Name/, or under patchers/ for a preloader patcher.
        void LayOut()
        {
            Paths.SetGameRootPath(GameRoot);
            foreach (var dir in new[] { Paths.PluginPath, Paths.PatcherPluginPath, Paths.ConfigPath, Path.Combine(Paths.BepInExRootPath, "CustomMaps"), Paths.ManagedPath })
                Directory.CreateDirectory(dir);
            File.Delete(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "UnityEngine.AudioModule.dll"), Path.Combine(Paths.ManagedPath, "UnityEngine.AudioModule.dll"), true);
            foreach (var project in Directory.GetDirectories(RepoRoot, "LanleVo.*").SelectMany(d => Directory.GetFiles(d, "*.csproj")).OrderBy(p => p, StringComparer.Ordinal))
            {
                string part = Path.GetDirectoryName(project), folder = Path.GetFileName(part), bin = Path.Combine(part, "bin", Configuration);
                string dll = Path.Combine(bin, Path.GetFileNameWithoutExtension(project) + ".dll");
                if (!File.Exists(dll)) continue;
                string target = IsPatcher(dll) ? Paths.PatcherPluginPath : Path.Combine(Paths.PluginPath, folder);
                Directory.CreateDirectory(target);
                // The part's DLL and the ones it ships (NLayer for 005 and 010), not what the host already has.
                foreach (var lib in Directory.GetFiles(bin, "*.dll").Where(f => f == dll || !File.Exists(Path.Combine(AppContext.BaseDirectory, Path.GetFileName(f)))))
                    File.Copy(lib, Path.Combine(target, Path.GetFileName(lib)), true);
                foreach (var art in Directory.GetFiles(bin, "*.png")) File.Copy(art, Path.Combine(target, Path.GetFileName(art)), true);
                foreach (var data in Directory.GetDirectories(bin)) CopyTree(data, Path.Combine(target, Path.GetFileName(data)));
            }
            // The example's kit maps (001's example: map folders that 007 loads) go to BepInEx/CustomMaps.
            CopyTree(Path.Combine(RepoRoot, "example", "maps"), Path.Combine(Paths.BepInExRootPath, "CustomMaps"));
        }

        public void Run(TextReader input)
        {
            string line;
            while (!Quit && (line = input.ReadLine()) != null) Execute(line);
        }

        void Execute(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            if (!commands.TryGetValue(words[0], out var command))
            {
                Console.WriteLine($"Unknown command '{words[0]}'. Commands: {string.Join(", ", commands.Keys)}");
                return;
            }
            try { command(words[1..]); }
            catch (Exception e) { Console.WriteLine($"{words[0]}: {e.Message}"); }
        }

        static bool IsPatcher(string dll)
        {
            using var assembly = AssemblyDefinition.ReadAssembly(dll);
            return assembly.MainModule.Types.Any(t => t.BaseType?.FullName == typeof(BasePatcher).FullName);
        }

        static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            foreach (var dir in Directory.GetDirectories(from)) CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
