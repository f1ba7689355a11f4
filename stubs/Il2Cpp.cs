// Stand-in for IL2CPP, the Unity editor's converter of managed assemblies to C++ and its build logic.
using NiceIO;
using PlayerBuildProgramLibrary;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Api
{
    public record CompilationRequest(NPath SourceDirectory, NPath OutputPath);

    public record Il2CppData(CompilationRequest CompilationRequest, Il2CppConfig SettingsForConversionAndCompilation);
}

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public record EnvironmentData(string PlatformName, string Il2CppDir);

    public abstract class PlatformBuildLogic(EnvironmentData data)
    {
        public string IL2CPPCompileCppCommandLineFor(CompilationRequest request, Il2CppConfig settings) =>
            $"\"{data.Il2CppDir}/build/il2cpp.exe\" --compile-cpp --platform={data.PlatformName} --generatedcppdir=\"{request.SourceDirectory}\" --outputpath=\"{request.OutputPath}\" --additional-defines={string.Join(",", settings.AdditionalDefines)}";
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic.WindowsDesktop
{
    public class WindowsDesktopBuildLogic(EnvironmentData data) : PlatformBuildLogic(data);
}
