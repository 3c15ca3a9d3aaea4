/*
 * Runs the capture helper with no arguments and checks that it exits with code 2 and writes either
 * usage text or a Windows version requirement to standard error.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public sealed class ProgramTests
{
    [Fact]
    public void StartedWithoutArgumentsExitsWithTwoAndSaysWhy()
    {
        var helper = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "rennotec-audio-capture.exe" : "rennotec-audio-capture");
        using var process = Process.Start(new ProcessStartInfo(helper)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Standard error is read to the end before waiting, so a full pipe cannot block the child
        // and hang the wait.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        Assert.Equal(2, process.ExitCode);
        Assert.Contains(OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041) ? "Uso: rennotec-audio-capture.exe" : "Windows 10 versão 2004", error);
    }
}
