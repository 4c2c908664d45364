/*
 * Runs the built LLHTester.exe as a child process and checks only how it exits and what files it
 * leaves. A malformed handoff value must end it with code 0. The --preview switch must write
 * Receipt.json under a Preview folder beside the executable.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace LLHTester.Tests;

// Starts the built launcher as a player does; under Mono, Process.Start of the .exe runs it.
public class LauncherTests
{
    static Process Start(string arguments) =>
        Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LLHTester.exe"), arguments) { UseShellExecute = false })!;

    [Fact]
    public void Start_exits_at_once_on_a_malformed_handoff_value()
    {
        using var launcher = Start("--handoff-ready=NOT-HEX");
        // The wait is capped, and a still-running launcher is killed, so a hung launcher fails the
        // test instead of outliving it.
        var exited = launcher.WaitForExit(30000);
        if (!exited) launcher.Kill();
        Assert.True(exited);
        Assert.Equal(0, launcher.ExitCode);
    }

    [Fact]
    public void Preview_writes_its_receipt_and_closes()
    {
        var output = Path.Combine(AppContext.BaseDirectory, "Preview");
        // Clearing the folder first makes sure the receipt read below comes from this run.
        if (Directory.Exists(output)) Directory.Delete(output, true);
        using var launcher = Start("--preview");
        var exited = launcher.WaitForExit(60000);
        if (!exited) launcher.Kill();
        Assert.True(exited);
        using var receipt = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "Receipt.json")));
        Assert.Equal(520, receipt.RootElement.GetProperty("clientWidth").GetInt32());
        Assert.Equal(222, receipt.RootElement.GetProperty("clientHeight").GetInt32());
        Assert.StartsWith("{X=", receipt.RootElement.GetProperty("retry").GetString());
    }
}
