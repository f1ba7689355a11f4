/*
 * Runs the Windows player build program end to end on the sample project and checks the files it
 * leaves. xUnit makes a new instance per test, so each test gets its own temp folder, which
 * Dispose deletes. Run rewrites the sample's PlayerBuild.json with the destination and any changed
 * settings, saves it in the temp folder and passes its path to the program. The tests then compare
 * sorted relative file lists or look for text in the output files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using PlayerBuildProgramLibrary;
using Xunit;

public class WinPlayerBuildProgramTests : IDisposable
{
    readonly string m_Temp = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Not readonly, because InstallsDataIntoBuildsFolder points it at a copy; it climbs four
    /// folders from the test binaries' folder to reach stubs/sample.
    /// </summary>
    string m_Sample = Path.GetFullPath("../../../../stubs/sample", AppContext.BaseDirectory);

    (string, JsonNode) Il2Cpp => ("PlayerBuildConfig.UseIl2Cpp", true);
    (string, JsonNode) Il2CppVariation => ("WinPlayerBuildConfig.VariationFolder", $"{m_Sample}/PlayerPackage/Variations/win64_player_development_il2cpp");
    (string, JsonNode) Solution => ("PlayerBuildConfig.GenerateIdeProject", true);

    // Builds the sample's settings, with the given ones changed, into {m_Temp}/{folder}/Game.exe.
    void Run(string folder, params (string Setting, JsonNode Value)[] changes)
    {
        // Sample paths in the JSON are relative; replacing stubs/sample makes them point at the
        // current m_Sample, which may be the copy.
        var settings = JsonNode.Parse(File.ReadAllText($"{m_Sample}/PlayerBuild.json").Replace("stubs/sample", m_Sample));
        settings["PlayerBuildConfig"]["DestinationPath"] = $"{m_Temp}/{folder}/Game.exe";
        foreach (var (setting, value) in changes)
            settings[setting.Split('.')[0]][setting.Split('.')[1]] = value;
        File.WriteAllText($"{m_Temp}/PlayerBuild.json", settings.ToJsonString());
        // The settings path goes second, where PlayerBuildProgramBase reads args[1].
        PlayerBuildProgramTypeWrapper.Run(new[] { ".", $"{m_Temp}/PlayerBuild.json" });
    }

    /// <summary>
    /// Ordinal order puts capitals first, so Game_Data/Resources/... precedes Game_Data/app.info,
    /// and Game.exe precedes GameAssembly.dll because '.' sorts before 'A'.
    /// </summary>
    string[] Files(string folder) => Directory.GetFiles($"{m_Temp}/{folder}", "*", SearchOption.AllDirectories)
        .Select(file => Path.GetRelativePath($"{m_Temp}/{folder}", file)).Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Passes only if every part occurs somewhere in the file's text.
    /// </summary>
    void AssertHolds(string file, params string[] parts) => Assert.All(parts, part => Assert.Contains(part, File.ReadAllText($"{m_Temp}/{file}")));

    public void Dispose() => Directory.Delete(m_Temp, true);

    [Fact]
    public void BuildsMonoPlayer()
    {
        Run("Game");
        Assert.Equal(new[] { "Game.exe", "Game_Data/Managed/Assembly-CSharp.dll", "Game_Data/Resources/unity default resources", "Game_Data/app.info", "Game_Data/level0", "MonoBleedingEdge/EmbedRuntime/mono-2.0-bdwgc.dll", "UnityPlayer.dll" }, Files("Game"));
        // app.info holds the company name, a newline, then the product name.
        AssertHolds("Game/Game_Data/app.info", "DefaultCompany\nGame");
    }

    [Fact]
    public void BuildsIl2CppPlayerWithPdbFilesOnRequest()
    {
        Run("Game", Il2Cpp, Il2CppVariation);
        // Only top-level files are compared; without CopyPdbFiles, GameAssembly.pdb stays in the
        // backup folder.
        Assert.Equal(new[] { "Game.exe", "GameAssembly.dll", "UnityPlayer.dll" }, Files("Game").Where(file => !file.Contains('/')));
        Assert.Contains("Game_BackUpThisFolder_ButDontShipItWithYourGame/GameAssembly.pdb", Files("Game"));

        // A second build into another folder, with CopyPdbFiles, also puts the two .pdb files next
        // to Game.exe.
        Run("Pdb", Il2Cpp, Il2CppVariation, ("WinPlayerBuildConfig.CopyPdbFiles", true));
        Assert.Equal(new[] { "Game.exe", "GameAssembly.dll", "GameAssembly.pdb", "UnityPlayer.dll", "WindowsPlayer.pdb" }, Files("Pdb").Where(file => !file.Contains('/')));
    }

    [Fact]
    public void InstallsDataIntoBuildsFolder()
    {
        // The install writes into the sample's variation folder, so the sample is copied first and
        // m_Sample is moved to the copy, which Run's path replacement then targets.
        FilesHelper.SetupCopyOfExistingFilesInDirectory($"{m_Temp}/sample", m_Sample);
        m_Sample = $"{m_Temp}/sample";
        Run("Game", ("PlayerBuildConfig.InstallIntoBuildsFolder", true));
        Assert.Equal(new[] { "Managed/Assembly-CSharp.dll", "Resources/unity default resources", "app.info", "level0" }, Files("sample/PlayerPackage/Variations/win64_player_development_mono/DataSource"));
        // In this mode nothing is built at the destination.
        Assert.False(Directory.Exists($"{m_Temp}/Game"));
    }

    [Fact]
    public void StopsOnVariationThatWasNotBuilt()
    {
        var error = Assert.Throws<DirectoryNotFoundException>(() => Run("Game", ("WinPlayerBuildConfig.VariationFolder", $"{m_Temp}/missing")));
        Assert.EndsWith("Did you build this variation?", error.Message);
    }

    [Fact]
    public void RefusesToBuildOverBuildOfOtherKind()
    {
        // Building the same kind twice into one folder is allowed; asking for a solution over a
        // player throws before the .sln is written.
        Run("Player");
        Run("Player");
        Assert.Throws<InvalidOperationException>(() => Run("Player", Solution));
        Assert.False(File.Exists($"{m_Temp}/Player/Game.sln"));

        // The reverse: a player build over a solution folder throws before Game.exe is written.
        Run("Solution", Solution);
        Run("Solution", Solution);
        Assert.Throws<InvalidOperationException>(() => Run("Solution"));
        Assert.False(File.Exists($"{m_Temp}/Solution/Game.exe"));
    }

    [Fact]
    public void GeneratesVisualStudioSolution()
    {
        Run("Il2Cpp", Solution, Il2Cpp, Il2CppVariation);
        Assert.All(new[] { "Game/Game.vcxproj", "Game/Managed/Assembly-CSharp.dll", "UnityPlayerStub/UnityPlayerStub.vcxproj", "build/bin/Game_Data/level0" }, file => Assert.Contains(file, Files("Il2Cpp")));
        // This MasterWithLTCG output folder exists only with IL2CPP; the Mono check at the end
        // finds no x64 folder at all.
        Assert.Equal(new[] { "UnityPlayer.dll", "baselib.dll.lib" }, Files("Il2Cpp/build/bin/x64/MasterWithLTCG"));
        // Also checks that the solution's x86 platform maps to the projects' Win32.
        AssertHolds("Il2Cpp/Game.sln", @"""Game\Game.vcxproj""", @"""Il2CppOutputProject\Il2CppOutputProject.vcxproj""", ".MasterWithLTCG|x86.ActiveCfg = MasterWithLTCG|Win32");
        AssertHolds("Il2Cpp/UnityCommon.props", @"build\bin\$(UnityPlatform)\$(Configuration)\</OutDir>");
        AssertHolds("Il2Cpp/Il2CppOutputProject/Il2CppOutputProject.vcxproj", "--platform=WindowsDesktop", "UNITY_STANDALONE_WIN;", @"<ClInclude Include=""IL2CPP\libil2cpp\il2cpp-api.h"" />", @"<ClCompile Include=""Source\il2cppOutput\Assembly-CSharp.cpp"" />");
        AssertHolds("Il2Cpp/Il2CppOutputProject/Il2CppOutputProject.vcxproj.filters", @"<Filter Include=""IL2CPP\external"" />", @"<Filter>IL2CPP\libil2cpp\vm</Filter>");

        // A Mono server player whose product name needs XML escaping.
        Run("Mono", Solution, ("WinPlayerBuildConfig.ServerPlayer", true), ("PlayerBuildConfig.ProductName", "A&B"));
        // The pattern is a regex, so | means or: the .sln must mention neither Il2CppOutputProject
        // nor MasterWithLTCG.
        Assert.DoesNotMatch("Il2CppOutputProject|MasterWithLTCG", File.ReadAllText($"{m_Temp}/Mono/A&B.sln"));
        AssertHolds("Mono/A&B.sln", "server");
        // Throws if the & in A&B was not escaped.
        System.Xml.Linq.XDocument.Load($"{m_Temp}/Mono/UnityCommon.props");
        Assert.False(Directory.Exists($"{m_Temp}/Mono/build/bin/x64"));
    }
}
