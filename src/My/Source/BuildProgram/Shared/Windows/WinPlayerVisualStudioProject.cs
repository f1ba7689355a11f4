/*
 * Builds, as strings, the Visual Studio files of a generated player solution: the .sln, the shared
 * props file, and a makefile project with its filters for the IL2CPP C++ output; none of these
 * methods writes a file. The solution names its platforms x86, which ProjectConfiguration maps to
 * the Win32 the projects use, and the props file maps Win32 back to x86 for output folders. Items
 * gives the same relative paths and item kinds to the project and to the filters file, so the two
 * stay aligned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using NiceIO;
using PlayerBuildProgramLibrary;

namespace WinPlayerBuildProgram
{
    static class WinPlayerVisualStudioProject
    {
        /// <summary>
        /// Used both in the solution's project entry and as the project's ProjectGuid; the two must
        /// match for Visual Studio to tie the entry to the project.
        /// </summary>
        const string k_Il2CppProjectGuid = "{3E1D0B3C-2A7C-4C5E-9A52-1F0E6C3D8B71}";

        /// <summary>
        /// Yields each configuration with x86 then x64: Debug|x86, Debug|x64, Release|x86 and so
        /// on, 8 entries with IL2CPP and 6 without, since MasterWithLTCG is dropped for Mono.
        /// </summary>
        static IEnumerable<string> Configurations(bool useIl2Cpp) =>
            new[] { "Debug", "Release", "Master", "MasterWithLTCG" }.Take(useIl2Cpp ? 4 : 3).SelectMany(configuration => new[] { $"{configuration}|x86", $"{configuration}|x64" });

        /// <summary>
        /// Master|x86 becomes Master|Win32; x64 entries pass unchanged.
        /// </summary>
        static string ProjectConfiguration(string configuration) => configuration.Replace("|x86", "|Win32");

        /// <summary>
        /// Cuts at the last backslash, so IL2CPP\libil2cpp\vm\a.cpp gives IL2CPP\libil2cpp\vm; a
        /// path with no backslash gives the empty string, as Math.Max turns -1 into 0.
        /// </summary>
        static string Parent(string path) => path.Substring(0, Math.Max(0, path.LastIndexOf('\\')));

        /// <summary>
        /// Lists a folder after all its ancestors, outermost first: A\B\C gives A, A\B, A\B\C; the
        /// empty string ends the recursion with nothing.
        /// </summary>
        static IEnumerable<string> FolderAndParents(string folder) => folder == "" ? Enumerable.Empty<string>() : FolderAndParents(Parent(folder)).Append(folder);

        /// <summary>
        /// Only the extension h makes a ClInclude, and every other file is ClCompile. Paths are
        /// relative to the IL2CPP project folder with backslashes, so
        /// {dir}/Source/il2cppOutput/Assembly-CSharp.cpp gives
        /// Source\il2cppOutput\Assembly-CSharp.cpp.
        /// </summary>
        static IEnumerable<(string Kind, string Path)> Items(IEnumerable<NPath> files, NPath il2CppProjectDir) =>
            files.Select(file => (file.Extension == "h" ? "ClInclude" : "ClCompile", Path.GetRelativePath(il2CppProjectDir.ToString(), file.ToString()).Replace('/', '\\')));

        public static string GetSolutionFileContents(string productName, bool useIl2Cpp, bool serverPlayer)
        {
            // The IL2CPP project is last, so Take(2) drops just that one for Mono.
            var projects = new (string Name, string Path, string Guid)[]
            {
                (productName, $@"{productName}\{productName}.vcxproj", "{7A1F3C52-5B8E-4D1A-8E6F-2C9B0D4E5F61}"),
                ("UnityPlayerStub", @"UnityPlayerStub\UnityPlayerStub.vcxproj", "{C5D2E8A4-1F3B-4A6C-9D7E-8B0F1A2C3D45}"),
                ("Il2CppOutputProject", @"Il2CppOutputProject\Il2CppOutputProject.vcxproj", k_Il2CppProjectGuid),
            }.Take(useIl2Cpp ? 3 : 2);
            var configurations = Configurations(useIl2Cpp);
            // Every project gets ActiveCfg and Build.0 for every solution configuration, so all
            // projects build in each; with IL2CPP that is 3 projects by 8 configurations.
            return $"Microsoft Visual Studio Solution File, Format Version 12.00\n# Unity Windows {(serverPlayer ? "server player" : "player")}\n"
                + string.Concat(projects.Select(p => $"Project(\"{{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}}\") = \"{p.Name}\", \"{p.Path}\", \"{p.Guid}\"\nEndProject\n"))
                + "Global\n\tGlobalSection(SolutionConfigurationPlatforms) = preSolution\n"
                + string.Concat(configurations.Select(c => $"\t\t{c} = {c}\n"))
                + "\tEndGlobalSection\n\tGlobalSection(ProjectConfigurationPlatforms) = postSolution\n"
                + string.Concat(projects.SelectMany(p => configurations.Select(c => $"\t\t{p.Guid}.{c}.ActiveCfg = {ProjectConfiguration(c)}\n\t\t{p.Guid}.{c}.Build.0 = {ProjectConfiguration(c)}\n")))
                + "\tEndGlobalSection\nEndGlobal\n";
        }

        /// <summary>
        /// The $$ raw string lets MSBuild's $(...) pass through literally while {{...}}
        /// interpolates. SecurityElement.Escape turns XML specials such as &amp; into entities, so
        /// a product name like A&amp;B still gives a loadable file. OutDir varies by platform and
        /// configuration, while the _Data folder is shared by all of them.
        /// </summary>
        public static string GetProjectPropsFileContents(string productName, bool useIl2Cpp) => $$"""
            <Project xmlns="http://schemas.microsoft.com/developer/msbuild/2003">
              <PropertyGroup>
                <UnityProductName>{{SecurityElement.Escape(productName)}}</UnityProductName>
                <UnityScriptingBackend>{{(useIl2Cpp ? "il2cpp" : "mono")}}</UnityScriptingBackend>
                <UnityPlatform>$(Platform.Replace('Win32', 'x86'))</UnityPlatform>
                <OutDir>$(MSBuildThisFileDirectory)build\bin\$(UnityPlatform)\$(Configuration)\</OutDir>
                <UnityPlayerDataDir>$(MSBuildThisFileDirectory)build\bin\{{SecurityElement.Escape(productName)}}_Data\</UnityPlayerDataDir>
              </PropertyGroup>
            </Project>

            """;

        public static string GetProjectFiltersFileContents(IEnumerable<NPath> files, NPath il2CppProjectDir)
        {
            // Materialised once because the items are walked twice below. Each item's folder and
            // every ancestor is declared once, sorted, so IL2CPP\libil2cpp\vm\x.cpp declares
            // IL2CPP, IL2CPP\libil2cpp and IL2CPP\libil2cpp\vm. A file at the root gets an empty
            // Filter, and no filter is declared for it.
            var items = Items(files, il2CppProjectDir).ToArray();
            return "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">\n  <ItemGroup>\n"
                + string.Concat(items.SelectMany(item => FolderAndParents(Parent(item.Path))).Distinct().Order().Select(folder => $"    <Filter Include=\"{folder}\" />\n"))
                + string.Concat(items.Select(item => $"    <{item.Kind} Include=\"{item.Path}\">\n      <Filter>{Parent(item.Path)}</Filter>\n    </{item.Kind}>\n"))
                + "  </ItemGroup>\n</Project>\n";
        }

        /// <summary>
        /// Lists all eight configurations with Win32 names, split at | into Configuration and
        /// Platform. As a Makefile project, Visual Studio runs cppCompileCommandLine instead of
        /// compiling the listed items, and $(OutDir) comes from the imported ..\UnityCommon.props.
        /// The imports keep the Visual C++ order: Default.props, the Configuration group,
        /// Microsoft.Cpp.props, and the targets last. The defines are joined with ; ahead of any
        /// inherited ones.
        /// </summary>
        public static string GetIl2CppProjectFileContents(IEnumerable<NPath> files, NPath il2CppProjectDir, string cppCompileCommandLine, Il2CppConfig il2CppConfig) => $$"""
            <Project xmlns="http://schemas.microsoft.com/developer/msbuild/2003">
              <ItemGroup Label="ProjectConfigurations">
            {{string.Concat(Configurations(true).Select(ProjectConfiguration).Select(c => $"    <ProjectConfiguration Include=\"{c}\">\n      <Configuration>{c.Split('|')[0]}</Configuration>\n      <Platform>{c.Split('|')[1]}</Platform>\n    </ProjectConfiguration>\n"))}}  </ItemGroup>
              <PropertyGroup Label="Globals">
                <ProjectGuid>{{k_Il2CppProjectGuid}}</ProjectGuid>
                <Keyword>MakeFileProj</Keyword>
              </PropertyGroup>
              <Import Project="$(VCTargetsPath)\Microsoft.Cpp.Default.props" />
              <PropertyGroup Label="Configuration">
                <ConfigurationType>Makefile</ConfigurationType>
                <PlatformToolset>v143</PlatformToolset>
              </PropertyGroup>
              <Import Project="$(VCTargetsPath)\Microsoft.Cpp.props" />
              <Import Project="..\UnityCommon.props" />
              <PropertyGroup>
                <NMakeBuildCommandLine>{{cppCompileCommandLine}}</NMakeBuildCommandLine>
                <NMakeOutput>$(OutDir)GameAssembly.dll</NMakeOutput>
                <NMakePreprocessorDefinitions>{{string.Join(";", il2CppConfig.AdditionalDefines)}};$(NMakePreprocessorDefinitions)</NMakePreprocessorDefinitions>
              </PropertyGroup>
              <ItemGroup>
            {{string.Concat(Items(files, il2CppProjectDir).Select(item => $"    <{item.Kind} Include=\"{item.Path}\" />\n"))}}  </ItemGroup>
              <Import Project="$(VCTargetsPath)\Microsoft.Cpp.targets" />
            </Project>

            """;
    }
}
