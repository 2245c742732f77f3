// The start: `dotnet run --project example -- <config folder> [script file]` (see README "Run the example").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Wildroot.Example;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: Wildroot.Example <config folder> [script file]   (one action per line; reads standard input without a file)");
            return 2;
        }
        Run(args[0], args.Length > 1 ? File.ReadLines(args[1]) : Lines(Console.In), Console.Out);
        return 0;
    }

    static IEnumerable<string> Lines(TextReader reader)
    {
        for (string line; (line = reader.ReadLine()) != null;) yield return line;
    }

    /// <summary>
    /// Plays the lines. Every start of the game (the first and each `restart`) loads the game's and the plug-ins'
    /// assemblies afresh, as a new process would; only the config folder and the installed plug-ins carry over.
    /// </summary>
    public static void Run(string configFolder, IEnumerable<string> lines, TextWriter output)
    {
        using var input = lines.GetEnumerator();
        resolver ??= new HarmonyLib.Harmony("wildroot.example").Patch(HarmonyLib.AccessTools.Method(typeof(HarmonyLib.AccessTools), "GetMethodByModuleAndToken"), new HarmonyLib.HarmonyMethod(typeof(Program), nameof(Resolve)));
        for (string[] installed = []; installed != null;)
        {
            var game = (current = new GameProcess()).LoadFromAssemblyPath(typeof(Program).Assembly.Location);
            var play = game.GetType("Wildroot.Example.ExampleSession").GetMethod("Play");
            try { installed = (string[])play.Invoke(null, [configFolder, installed, input, output]); }
            catch (TargetInvocationException error) { throw error.InnerException ?? error; }
        }
    }

    static MethodInfo resolver;
    static AssemblyLoadContext current;

    // Harmony keeps each patch as its module's id and token, and every start loads the same modules again: it looks in
    // the current start's modules first, as in a game process that holds only its own.
    static bool Resolve(string __0, int __1, ref MethodInfo __result)
    {
        var module = current?.Assemblies.SelectMany(a => a.GetModules()).FirstOrDefault(m => m.ModuleVersionId == new Guid(__0));
        if (module == null) return true;
        __result = module.ResolveMethod(__1) as MethodInfo;
        return false;
    }

    // Harmony stays shared (it cannot patch from a second load context), as the game process's runtime would be.
    sealed class GameProcess() : AssemblyLoadContext("game")
    {
        protected override Assembly Load(AssemblyName name)
        {
            string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
            return name.Name != "0Harmony" && File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }
}
