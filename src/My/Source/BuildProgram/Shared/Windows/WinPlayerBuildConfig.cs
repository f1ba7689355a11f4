/*
 * Holds the Windows-only player build settings, kept in their own section of the settings JSON.
 */
namespace WinPlayerBuildProgram.Data
{
    public record WinPlayerBuildConfig(string VariationFolder, bool CopyPdbFiles, bool ServerPlayer);
}
