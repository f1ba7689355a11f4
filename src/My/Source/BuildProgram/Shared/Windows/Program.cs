/*
 * Records the first command-line argument as the directory for finding assemblies and hooks
 * assembly resolution to load missing dependencies from it. It then passes all arguments to the
 * Windows player build program, which is disposed once its run returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

public static class PlayerBuildProgramTypeWrapper
{
    public static void Run(string[] args)
    {
        using (var buildProgram = new WinPlayerBuildProgram.WinPlayerBuildProgram(args))
        {
            buildProgram.RunBuildProgram();
        }
    }
}

public class Program
{
    static string s_AssemblySearchDir;

    static Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
    {
        var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);
        if (loaded != null)
            return loaded;

        // Only the simple name before the first comma is used, so version, culture and key in the
        // requested name play no part in probing; a .dll is tried before an .exe.
        var basePath = s_AssemblySearchDir + "/" + args.Name.Split(',')[0];
        var candidate = basePath + ".dll";
        if (File.Exists(candidate))
            return Assembly.LoadFrom(candidate);

        candidate = basePath + ".exe";
        if (File.Exists(candidate))
            return Assembly.LoadFrom(candidate);

        return null;
    }

    internal static void Main(string[] args)
    {
        s_AssemblySearchDir = args[0];
        AppDomain.CurrentDomain.AssemblyResolve += MyResolveEventHandler;
        PlayerBuildProgramTypeWrapper.Run(args);
    }
}
