// Stand-in for the Unity editor's player build program library: the settings, the file steps and the base of a build program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Bee.Core;
using NiceIO;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;

namespace PlayerBuildProgramLibrary
{
    public record PlayerBuildConfig(string DestinationPath, string StagingArea, string PlayerPackage, string ProductName, string CompanyName, bool UseIl2Cpp, bool InstallIntoBuildsFolder, bool GenerateIdeProject);

    public record EditorConfig(string Il2CppDir);

    public record Il2CppConfig(string[] AdditionalDefines);

    public class InputData
    {
        readonly JsonElement m_Root;

        public InputData(string path) => m_Root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;

        public T Get<T>() => m_Root.GetProperty(typeof(T).Name).Deserialize<T>();
    }

    public static class FilesHelper
    {
        public static NPath SetupCopyFile(NPath target, NPath source)
        {
            Directory.CreateDirectory(target.Parent.ToString());
            File.Copy(source.ToString(), target.ToString(), true);
            return target;
        }

        public static NPath SetupCopyFileTo(NPath targetFolder, NPath source) => SetupCopyFile($"{targetFolder}/{source.FileName}", source);

        public static IEnumerable<NPath> SetupCopyOfExistingFilesInDirectory(NPath targetFolder, NPath sourceFolder, Func<NPath, bool> filter = null) =>
            (sourceFolder.DirectoryExists() ? Directory.GetFiles(sourceFolder.ToString(), "*", SearchOption.AllDirectories) : Array.Empty<string>())
                .Where(file => filter == null || filter(file))
                .Select(file => SetupCopyFile($"{targetFolder}/{Path.GetRelativePath(sourceFolder.ToString(), file)}", file))
                .ToArray();

        public static IEnumerable<NPath> SetupCopyOfGeneratedFilesInDirectory(NPath targetFolder, NPath sourceFolder) => SetupCopyOfExistingFilesInDirectory(targetFolder, sourceFolder);
    }

    public abstract class PlayerBuildProgramBase : IDisposable
    {
        protected readonly (object Backend, InputData InputData) m_Context;

        protected PlayerBuildConfig PlayerBuildConfig { get; }
        protected EditorConfig EditorConfig { get; }
        protected Il2CppConfig Il2CppConfig { get; }

        protected abstract NPath PlayerDataDir { get; }
        protected abstract NPath PlayerPluginsDir { get; }
        protected abstract NPath BurstPluginPath { get; }
        protected abstract NPath PlayerLibDir { get; }
        protected abstract NPath BaseLibDir { get; }
        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        protected abstract string Il2CppPlatformName { get; }
        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);

        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;
        protected NPath PlayerBackupDir => $"{DestinationPath.Parent}/{DestinationPath.FileNameWithoutExtension}_BackUpThisFolder_ButDontShipItWithYourGame";
        protected NPath Il2CppOutput => $"{PlayerBackupDir}/il2cppOutput";
        protected NPath LinkerOutput => $"{PlayerBuildConfig.StagingArea}/Data/Managed";
        protected string GameAssemblyName => "GameAssembly";

        protected PlayerBuildProgramBase(string[] args)
        {
            m_Context = (new Backend(), new InputData(args[1]));
            PlayerBuildConfig = m_Context.InputData.Get<PlayerBuildConfig>();
            EditorConfig = m_Context.InputData.Get<EditorConfig>();
            Il2CppConfig = m_Context.InputData.Get<Il2CppConfig>();
        }

        public void RunBuildProgram()
        {
            foreach (var file in SetupPlayerBuild())
                Console.WriteLine(file);
        }

        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            var files = FilesHelper.SetupCopyOfExistingFilesInDirectory(PlayerDataDir, $"{PlayerBuildConfig.StagingArea}/Data").ToList();
            if (PlayerBuildConfig.UseIl2Cpp && !PlayerBuildConfig.GenerateIdeProject)
            {
                SetupIl2Cpp(GameAssemblyName);
                files.Add(FilesHelper.SetupCopyFileTo(PlayerLibDir, $"{Il2CppOutput}/build/{GameAssemblyName}{GeneratedCodeLibraryExtension}"));
            }
            return files;
        }

        protected NPath SetupAppInfo() => TextFile.Setup($"{PlayerDataDir}/app.info", $"{PlayerBuildConfig.CompanyName}\n{PlayerBuildConfig.ProductName}");

        protected (PlatformBuildLogic BuildLogic, Il2CppData Il2CppData) SetupIl2Cpp(string name)
        {
            var buildLogic = MakePlatformBuildLogic(new EnvironmentData(Il2CppPlatformName, EditorConfig.Il2CppDir));
            // Only writes one .cpp per .dll, holding a comment with its path, then an empty
            // library and .pdb; IL2CPP itself converts the assemblies to C++ and compiles them.
            foreach (var assembly in Directory.GetFiles(LinkerOutput.ToString(), "*.dll"))
                TextFile.Setup($"{Il2CppOutput}/cpp/{Path.GetFileNameWithoutExtension(assembly)}.cpp", $"// {assembly}\n");
            var library = TextFile.Setup($"{Il2CppOutput}/build/{name}{GeneratedCodeLibraryExtension}", "");
            TextFile.Setup($"{Il2CppOutput}/build/{name}.pdb", "");
            return (buildLogic, new Il2CppData(new CompilationRequest($"{Il2CppOutput}/cpp", library), Il2CppConfig));
        }

        public void Dispose()
        {
        }
    }
}
