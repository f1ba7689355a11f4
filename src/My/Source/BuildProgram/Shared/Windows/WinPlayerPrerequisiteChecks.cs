/*
 * Refuses to build into a folder that already holds the other kind of output: a player where a
 * Visual Studio solution is wanted, or the reverse.
 */
using System;
using System.IO;
using NiceIO;
using PlayerBuildProgramLibrary;

namespace WinPlayerBuildProgram
{
    static class WinPlayerPrerequisiteChecks
    {
        public static void CheckSafeProjectOverwrite(PlayerBuildConfig config)
        {
            if (config.InstallIntoBuildsFolder)
                return;

            NPath destination = config.DestinationPath;
            var folder = destination.Parent;
            var holdsSolution = File.Exists($"{folder}/{config.ProductName}.sln");
            var holdsPlayer = Directory.Exists($"{folder}/{destination.FileNameWithoutExtension}_Data");
            // With a solution wanted, a {name}_Data folder but no {ProductName}.sln marks a player
            // and is refused; without one, any such .sln is refused, so rebuilding the same kind
            // passes.
            if (config.GenerateIdeProject ? holdsPlayer && !holdsSolution : holdsSolution)
                throw new InvalidOperationException($"{folder} holds a build of another kind. Build into an empty folder.");
        }
    }
}
