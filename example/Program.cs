// The start: loads the plug-in the way the mod loader does, runs the game's startup path on the stand-ins,
// then plays the game events of a command file (or stdin) and prints what the plug-in did.
// Usage: dotnet run --project example -- <config folder> [--jotunn] [--sls] [--worldgen] [--plugin:guid=version ...] [--set:Section.Key=value ...] [--key:globalkey ...] [command file]
// (--plugin lists another plug-in the loader found; --set edits the plug-in's .cfg before the game starts, as a user does by hand;
// --key: the world already holds that global key, as one played before.)
using System;
using System.IO;
using System.Linq;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var plain = args.Where(a => !a.StartsWith("--")).ToArray();
            if (plain.Length == 0) { Console.Error.WriteLine("usage: <config folder> [--jotunn] [--sls] [--worldgen] [--plugin:guid=version ...] [--set:Section.Key=value ...] [--key:globalkey ...] [command file]"); return 2; }
            var presets = args.Where(a => a.StartsWith("--set:")).Select(a => a.Substring(6)).ToArray();
            var bad = presets.FirstOrDefault(p => !System.Text.RegularExpressions.Regex.IsMatch(p, @"^[^.=]+\.[^=]+="));
            if (bad != null) { Console.Error.WriteLine("error: bad --set:" + bad + " (want Section.Key=value)"); return 2; }
            var listed = args.Where(a => a.StartsWith("--plugin:")).Select(a => a.Substring(9)).ToArray();
            var keys = args.Where(a => a.StartsWith("--key:")).Select(a => a.Substring(6)).ToArray();
            using var host = Host.Boot(plain[0], args.Contains("--jotunn"), args.Contains("--sls"), args.Contains("--worldgen"), Console.Out, listed, keys, presets);
            TextReader input = plain.Length > 1 ? File.OpenText(plain[1]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null) host.Run(line);
            return 0;
        }
    }
}
