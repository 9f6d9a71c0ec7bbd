using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RaftDurability.Tests
{
    /// <summary>Runs the stand-in host program as a user would, each run in a fresh process and folder.</summary>
    static class HostRun
    {
        /// <summary>Where the plug-in's .cfg lies below the folder the game runs in.</summary>
        internal const string ConfigPath = "BepInEx/config/dev.zaldanix.raftdurability.cfg";
        internal const string Header = "E026010100000059444D02";
        internal const string Request = Header + "FFFFFFFF";
        /// <summary>Tool 0.5x, equipment 2x.</summary>
        internal const string HalfAndDouble = Header + "3200C800";

        internal static string Cfg(string tool, string equipment) =>
            $"[Durability]\nToolLossMultiplier = {tool}\nEquipmentLossMultiplier = {equipment}\n";

        /// <summary>
        /// Types the commands into the host. The .cfg holds cfg before the start, and edit once the
        /// plug-in has logged its first line.
        /// </summary>
        internal static string Run(string[] commands, string cfg = null, string edit = null, string argument = null)
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var path = Path.Combine(folder, ConfigPath);
            if (cfg != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, cfg);
            }
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            if (argument != null) start.ArgumentList.Add(argument);
            using var host = Process.Start(start);
            var output = host.StandardOutput.ReadLine() + "\n";
            if (edit != null) File.WriteAllText(path, edit);
            host.StandardInput.Write(string.Join("\n", commands) + "\n");
            host.StandardInput.Close();
            output += host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            Directory.Delete(folder, true);
            return output;
        }

        internal static int[] Uses(string output) =>
            Regex.Matches(output, @"Uses left: (\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();

        internal static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;
    }
}
