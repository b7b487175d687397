/*
 * Runs the example program on copies of the plug-in in two folders, both named by version 1.2.3,
 * one under an elephant folder and one under plugins.
 */
using Xunit;

namespace Elephant.Tests;

public class PluginLoadTests
{
    // P1: the plug-in loaded from its file the way the example loads it, in a version folder
    // under "elephant" and in any other folder.
    [Fact]
    public void Load_RecordsVersionAndHoistsLauncherOnlyUnderElephantFolder()
    {
        string dir = Host.NewFolder();
        string installed = Path.Combine(dir, "elephant", "1.2.3");
        string elsewhere = Path.Combine(dir, "plugins", "1.2.3");
        foreach (string folder in new[] { installed, elsewhere })
        {
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { "Elephant.dll", "Elephant.Mcp.cmd" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file));
        }
        string example = Path.Combine(AppContext.BaseDirectory, "Example.dll");

        // Loaded from elephant/1.2.3, the plug-in writes the version folder's name into
        // elephant/manifest.txt and copies the launcher script beside it.
        var run = Host.Run(example, $"\"{Path.Combine(installed, "Elephant.dll")}\" \"{Path.Combine(dir, "a.3dm")}\"");
        Assert.Equal(0, run.Code);
        Assert.StartsWith("Elephant loaded.", run.Out);
        Assert.Equal("1.2.3", File.ReadAllText(Path.Combine(dir, "elephant", "manifest.txt")));
        Assert.Equal(File.ReadAllText(Path.Combine(installed, "Elephant.Mcp.cmd")), File.ReadAllText(Path.Combine(dir, "elephant", "Elephant.Mcp.cmd")));

        // Loaded from plugins/1.2.3, nothing is written next to the version folder: plugins holds
        // only that folder afterwards.
        run = Host.Run(example, $"\"{Path.Combine(elsewhere, "Elephant.dll")}\" \"{Path.Combine(dir, "b.3dm")}\"");
        Assert.StartsWith("Elephant loaded.", run.Out);
        Assert.Equal(new[] { Path.Combine(dir, "plugins", "1.2.3") }, Directory.GetFileSystemEntries(Path.Combine(dir, "plugins")));
    }
}
