// Stand-in for the game started by BepInEx's loader. As the preloader, it patches each of the
// patcher's target assemblies in memory and hands them to .NET in place of the files; as the
// chainloader, it creates the plug-in and calls its Awake as Unity would; as the game, it reads
// one command a line and calls the game stand-in, whose patched hooks reach the plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using Mono.Cecil;
using RaftDurability.Preloader;

namespace RaftDurability.Host
{
    public static class Program
    {
        static void Main(string[] args)
        {
            Preload(!args.Contains("--no-patcher"));
            Game.Run();
        }

        /// <summary>
        /// Without the patcher, as when it is not in BepInEx/patchers, the game loads unpatched.
        /// Mentions no game type, so that nothing loads the game before the handler is set.
        /// </summary>
        public static void Preload(bool patch)
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "game");
            var images = Directory.GetFiles(folder, "*.dll").ToDictionary(Path.GetFileNameWithoutExtension, File.ReadAllBytes);
            if (patch)
            {
                foreach (var name in Patcher.TargetDLLs)
                {
                    using var assembly = AssemblyDefinition.ReadAssembly(Path.Combine(folder, name));
                    Patcher.Patch(assembly);
                    var patched = new MemoryStream();
                    assembly.Write(patched);
                    images[Path.GetFileNameWithoutExtension(name)] = patched.ToArray();
                }
            }
            AssemblyLoadContext.Default.Resolving += (context, name) =>
                images.TryGetValue(name.Name, out var image) ? context.LoadFromStream(new MemoryStream(image)) : null;
        }
    }
}
