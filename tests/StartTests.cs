using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class StartTests
{
    // The start as the README gives it, with both mods and no BloodSpill.unity3d, fed the moregore commands.
    [Fact]
    public void StartLoadsBothModsAndRunsMoreGore()
    {
        string mods = Game.CopyMods();
        using Process game = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "7DaysToDie.dll")}\" \"{mods}\"") { RedirectStandardInput = true, RedirectStandardOutput = true });
        game.StandardInput.Write("moregore\nmoregore reload\nmoregore clear\n");
        // Closing input ends the command stream, so the game can finish and ReadToEnd returns.
        game.StandardInput.Close();
        string output = game.StandardOutput.ReadToEnd();
        game.WaitForExit();
        foreach (string line in new[] { "INF  Loading Patch: Harmony.FastTravel", "no BloodSpill.unity3d found in mod's Resources folder", "MoreGore - available commands",
            "Current blood splats count: 0", "Config reloaded!\n{\n  \"killingBlowDismember\": true", "Blood splats removed: 0" })
            Assert.Contains(line, output);
        // config.json is written inside the copied mod directory.
        Assert.Contains("\"BloodSplatLimitTotal\": 40", File.ReadAllText(Path.Combine(mods, "001_MoreGore", "config.json")));
    }
}
