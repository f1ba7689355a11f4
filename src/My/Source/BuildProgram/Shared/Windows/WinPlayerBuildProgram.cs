/*
 * Configures a Windows desktop player build on top of the shared player build base. It decides
 * where player data, plugins and native libraries go, and registers copies of resources, the
 * player executable and prebuilt variation binaries. When an IDE project is requested, it instead
 * writes a Visual Studio solution and props file, and for IL2CPP a generated Il2CppOutputProject.
 * The constructor reads the Windows-specific config and runs the overwrite check before any setup
 * runs. SetupPlayerBuild then gathers each step's files, starting with the base class's, and two
 * flags steer the layout: installing into the builds folder or generating an IDE project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.Tools;
using NiceIO;
using PlayerBuildProgramLibrary;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.BuildLogic.WindowsDesktop;
using WinPlayerBuildProgram.Data;

namespace WinPlayerBuildProgram
{
    public class WinPlayerBuildProgram : PlayerBuildProgramBase
    {
        /// <summary>
        /// The three layouts are tested in order, so InstallIntoBuildsFolder wins if both flags are
        /// set. Builds-folder installs use the variation's DataSource folder, and IDE projects put
        /// data under build/bin beside the built binary. Otherwise data sits next to the
        /// destination executable, e.g. C:/Out/Game.exe gives C:/Out/Game_Data.
        /// </summary>
        protected override NPath PlayerDataDir =>
            PlayerBuildConfig.InstallIntoBuildsFolder
                ? $"{VariationDir}/DataSource"
                : PlayerBuildConfig.GenerateIdeProject
                    ? $"{IdeProjectRootDirectory}/build/bin/{PlayerBuildConfig.ProductName}_Data"
                    : $"{DestinationPath.Parent}/{DestinationPath.FileNameWithoutExtension}_Data";

        protected override NPath PlayerPluginsDir => $"{PlayerDataDir}/Plugins";
        protected override NPath BurstPluginPath => PlayerBuildConfig.StagingArea + "/Data/Plugins";
        protected override NPath PlayerLibDir => DestinationPath.Parent;
        protected override NPath BaseLibDir => VariationDir;
        protected override NPath GeneratedCodeLibraryExtension { get; } = ".dll";
        protected override string Il2CppPlatformName => "WindowsDesktop";

        NPath IdeProjectRootDirectory
        {
            get
            {
                // Throwing keeps IDE-only paths from being used in a normal build, so callers must
                // check GenerateIdeProject first, as PlayerDataDir and SetupVisualStudioProject
                // do.
                if (!PlayerBuildConfig.GenerateIdeProject)
                    throw new InvalidOperationException("Not generating an IDE project");
                return DestinationPath.Parent;
            }
        }

        protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data) => new WindowsDesktopBuildLogic(data);

        WinPlayerBuildConfig WinPlayerBuildConfig { get; }
        NPath VariationDir => WinPlayerBuildConfig.VariationFolder;

        public WinPlayerBuildProgram(string[] args) : base(args)
        {
            // The Windows-only settings must be read before anything touches VariationDir,
            // CopyPdbFiles or ServerPlayer, since all of those come from this object.
            WinPlayerBuildConfig = m_Context.InputData.Get<WinPlayerBuildConfig>();
            try
            {
                WinPlayerPrerequisiteChecks.CheckSafeProjectOverwrite(PlayerBuildConfig);
            }
            catch (Exception ex)
            {
                // The message is echoed with an error prefix so it shows on the console, while the
                // rethrow still aborts construction with the original exception.
                Console.WriteLine("error:  " + ex.Message);
                throw;
            }
            ((Backend)m_Context.Backend).AddExtensionToBeScannedByHashInsteadOfTimeStamp(".exe");
        }

        public override IEnumerable<NPath> SetupPlayerBuild()
        {
            // The base class's setup is collected first, then each Windows step; steps that do not
            // apply to the current layout contribute empty lists.
            var filesWritten = new List<NPath>();

            filesWritten.Add(base.SetupPlayerBuild());

            filesWritten.Add(SetupAppInfo());

            filesWritten.Add(SetupResources());

            filesWritten.Add(SetupPlayer());

            filesWritten.Add(SetupVisualStudioProject());

            return filesWritten;
        }

        IEnumerable<NPath> SetupResources()
        {
            return FilesHelper.SetupCopyOfExistingFilesInDirectory($"{PlayerDataDir}/Resources", $"{VariationDir}/Data/Resources");
        }

        IEnumerable<NPath> SetupPlayer()
        {
            // Neither IDE-project nor builds-folder output gets a copied player executable or
            // variation binaries here; both return an empty list.
            if (PlayerBuildConfig.GenerateIdeProject || PlayerBuildConfig.InstallIntoBuildsFolder)
                return Array.Empty<NPath>();

            // The staged WindowsPlayer.exe is copied onto the destination path itself, so the
            // executable takes the user's chosen file name.
            var player = new List<NPath>()
            {
                FilesHelper.SetupCopyFile(DestinationPath, PlayerBuildConfig.StagingArea + "/WindowsPlayer.exe")
            };
            player.Add(SetupVariationNativeBinaries(PlayerLibDir, VariationDir));

            if (PlayerBuildConfig.UseIl2Cpp)
            {
                // GameAssembly.pdb always goes to the backup directory; a second copy next to the
                // player is added only when CopyPdbFiles is set.
                player.Add(FilesHelper.SetupCopyFileTo(PlayerBackupDir, $"{Il2CppOutput}/build/GameAssembly.pdb"));
                if (WinPlayerBuildConfig.CopyPdbFiles)
                    player.Add(FilesHelper.SetupCopyFileTo(PlayerLibDir, $"{Il2CppOutput}/build/GameAssembly.pdb"));
            }
            return player;
        }

        IEnumerable<NPath> SetupVisualStudioProject()
        {
            if (!PlayerBuildConfig.GenerateIdeProject)
                return Array.Empty<NPath>();

            // Variation folder names combine architecture, player type, development flag and
            // backend, e.g. an x64 Release IL2CPP non-server build maps to
            // win64_player_development_il2cpp.
            var variationsFolder = PlayerBuildConfig.PlayerPackage + "/Variations";
            var scriptingBackend = PlayerBuildConfig.UseIl2Cpp ? "il2cpp" : "mono";
            var playerType = WinPlayerBuildConfig.ServerPlayer ? "server" : "player";

            // Debug and Release both map to the development variation and Master to the
            // nondevelopment one; the MasterWithLTCG entries are added only for IL2CPP.
            List<(NPath primaryConfig, NPath playerConfig)> configMapping = new()
            {
                ("x86/Debug", $"{variationsFolder}/win32_{playerType}_development_{scriptingBackend}"),
                ("x86/Release", $"{variationsFolder}/win32_{playerType}_development_{scriptingBackend}"),
                ("x86/Master", $"{variationsFolder}/win32_{playerType}_nondevelopment_{scriptingBackend}"),
                ("x64/Debug", $"{variationsFolder}/win64_{playerType}_development_{scriptingBackend}"),
                ("x64/Release", $"{variationsFolder}/win64_{playerType}_development_{scriptingBackend}"),
                ("x64/Master", $"{variationsFolder}/win64_{playerType}_nondevelopment_{scriptingBackend}"),
            };

            if (PlayerBuildConfig.UseIl2Cpp)
                configMapping.AddRange(new (NPath, NPath)[]
                {
                    ("x86/MasterWithLTCG", $"{variationsFolder}/win32_{playerType}_nondevelopment_{scriptingBackend}"),
                    ("x64/MasterWithLTCG", $"{variationsFolder}/win64_{playerType}_nondevelopment_{scriptingBackend}"),
                });

            var visualStudioProjectDirectory = PlayerBuildConfig.PlayerPackage + "/Source/WindowsPlayer";

            var filesWritten = new List<NPath>()
            {
                TextFile.Setup($"{IdeProjectRootDirectory}/{PlayerBuildConfig.ProductName}.sln", WinPlayerVisualStudioProject.GetSolutionFileContents(PlayerBuildConfig.ProductName, PlayerBuildConfig.UseIl2Cpp, WinPlayerBuildConfig.ServerPlayer)),
                TextFile.Setup($"{IdeProjectRootDirectory}/UnityCommon.props", WinPlayerVisualStudioProject.GetProjectPropsFileContents(PlayerBuildConfig.ProductName, PlayerBuildConfig.UseIl2Cpp)),
            };
            filesWritten.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory($"{IdeProjectRootDirectory}/UnityPlayerStub", $"{visualStudioProjectDirectory}/UnityPlayerStub"));
            // The project file and icon are excluded from this bulk copy because the next two
            // lines handle them: the project file is renamed to ProductName.vcxproj and the icon
            // is taken from the staging area instead.
            filesWritten.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory($"{IdeProjectRootDirectory}/{PlayerBuildConfig.ProductName}", $"{visualStudioProjectDirectory}/WindowsPlayer", file => file.FileName != "WindowsPlayer.vcxproj" && file.FileName != "WindowsPlayer.ico"));
            filesWritten.Add(FilesHelper.SetupCopyFile($"{IdeProjectRootDirectory}/{PlayerBuildConfig.ProductName}/{PlayerBuildConfig.ProductName}.vcxproj", $"{visualStudioProjectDirectory}/WindowsPlayer/WindowsPlayer.vcxproj"));
            filesWritten.Add(FilesHelper.SetupCopyFile($"{IdeProjectRootDirectory}/{PlayerBuildConfig.ProductName}/WindowsPlayer.ico", PlayerBuildConfig.StagingArea + "/WindowsPlayer.ico"));
            // Only build variation folders that were already built. (This isn't strictly necessary since we have the same information in the project files, but there
            // is no point in building variations that are not available.)
            filesWritten.AddRange(configMapping.Where(e => e.playerConfig.DirectoryExists()).SelectMany(v => SetupVariationNativeBinaries($"{IdeProjectRootDirectory}/build/bin/{v.primaryConfig}", v.playerConfig)));

            if (PlayerBuildConfig.UseIl2Cpp)
            {
                var il2Cpp = SetupIl2Cpp(GameAssemblyName);
                var il2CppProjectDir = $"{IdeProjectRootDirectory}/Il2CppOutputProject";
                // The C++ compile command line comes from the same compilation request and
                // settings used for conversion, so the generated project compiles with matching
                // options.
                var cppCompileCommandLine = il2Cpp.BuildLogic.IL2CPPCompileCppCommandLineFor(il2Cpp.Il2CppData.CompilationRequest, il2Cpp.Il2CppData.SettingsForConversionAndCompilation);
                // Runtime files are copied from the build, external and libil2cpp folders. All of
                // them go into the output list, but only their .cpp, .c and .h files become
                // project items, alongside every generated source.
                var runtimeLibraryFiles = new[] { "build", "external", "libil2cpp" }.SelectMany(dir => FilesHelper.SetupCopyOfExistingFilesInDirectory($"{il2CppProjectDir}/IL2CPP/{dir}", $"{EditorConfig.Il2CppDir}/{dir}")).ToArray();
                var il2CppGeneratedFiles = FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{il2CppProjectDir}/Source/il2cppOutput", $"{Il2CppOutput}/cpp").ToArray();
                var visualStudioSourceFiles = new List<NPath>();

                visualStudioSourceFiles.AddRange(il2CppGeneratedFiles);
                visualStudioSourceFiles.AddRange(runtimeLibraryFiles.Where(f => new[] { "cpp", "c", "h" }.Contains(f.Extension)));

                var il2cppBuildFiles = new List<NPath>();
                il2cppBuildFiles.AddRange(runtimeLibraryFiles);
                il2cppBuildFiles.AddRange(il2CppGeneratedFiles);
                il2cppBuildFiles.Add(FilesHelper.SetupCopyFileTo($"{il2CppProjectDir}/IL2CPP", $"{EditorConfig.Il2CppDir}/il2cpp_root"));
                il2cppBuildFiles.AddRange(FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{IdeProjectRootDirectory}/{PlayerBuildConfig.ProductName}/Managed", LinkerOutput));
                // The filters file and the project file are both built from
                // visualStudioSourceFiles, so the two list the same items.
                il2cppBuildFiles.Add(TextFile.Setup($"{IdeProjectRootDirectory}/Il2CppOutputProject/Il2CppOutputProject.vcxproj.filters", WinPlayerVisualStudioProject.GetProjectFiltersFileContents(visualStudioSourceFiles, il2CppProjectDir)));
                il2cppBuildFiles.Add(TextFile.Setup($"{IdeProjectRootDirectory}/Il2CppOutputProject/Il2CppOutputProject.vcxproj", WinPlayerVisualStudioProject.GetIl2CppProjectFileContents(visualStudioSourceFiles, il2CppProjectDir, cppCompileCommandLine, Il2CppConfig)));

                filesWritten.AddRange(il2cppBuildFiles);
            }

            return filesWritten;
        }

        /// <summary>
        /// Copies a prebuilt variation's top-level files into targetBinDir, plus everything under
        /// MonoBleedingEdge whatever its type. The top-level files skipped are WindowsPlayer*.exe,
        /// WindowsPlayer*.pdb when generating an IDE project, every .lib, .exp and .ilk, and any
        /// .pdb unless CopyPdbFiles is set. For example, a top-level .dll is copied but a top-level
        /// .lib is not.
        /// </summary>
        IEnumerable<NPath> SetupVariationNativeBinaries(NPath targetBinDir, NPath sourceVariationDir)
        {
            // A missing variation folder fails at once with an error naming the folder, instead of
            // quietly copying nothing.
            if (!sourceVariationDir.DirectoryExists())
                throw new System.IO.DirectoryNotFoundException($"Could not find {sourceVariationDir} for building Windows Standalone player. Did you build this variation?");
            var files = new List<NPath>(FilesHelper.SetupCopyOfExistingFilesInDirectory(targetBinDir, sourceVariationDir, file =>
                file.Parent == sourceVariationDir &&
                !(file.HasExtension("exe") && file.FileName.StartsWith("WindowsPlayer") ||
                file.HasExtension("pdb") && file.FileName.StartsWith("WindowsPlayer") && PlayerBuildConfig.GenerateIdeProject ||
                file.HasExtension("lib") || file.HasExtension("exp") || file.HasExtension("ilk") ||
                file.HasExtension("pdb") && !WinPlayerBuildConfig.CopyPdbFiles)
                || file.IsChildOf($"{sourceVariationDir}/MonoBleedingEdge")));

            // baselib.dll.lib has the extension lib, so the filter above drops it; it is added
            // back explicitly for IL2CPP IDE projects.
            if (PlayerBuildConfig.GenerateIdeProject && PlayerBuildConfig.UseIl2Cpp)
                files.Add(FilesHelper.SetupCopyFileTo(targetBinDir, $"{sourceVariationDir}/baselib.dll.lib"));

            return files;
        }
    }
}
