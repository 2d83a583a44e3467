using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LORRINIAUI.Tests;

/// <summary>
/// The UI's services are singletons that write under the user's folders: before any of them is
/// created, HOME points at a fresh folder with Documents, Desktop, Pictures and Downloads.
/// </summary>
internal static class TestHome
{
    public static string Path { get; } = Directory.CreateTempSubdirectory("lorrinia-ui-home-").FullName;

    public static string Folder(string name) => System.IO.Path.Combine(Path, name);

    [ModuleInitializer]
    internal static void Init()
    {
        foreach (var folder in new[] { "Documents", "Desktop", "Pictures", "Downloads", ".config" })
            Directory.CreateDirectory(Folder(folder));
        Environment.SetEnvironmentVariable("HOME", Path);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
    }
}
