/*
 * Starts the program against a new data folder and reads the window titles of the X display with
 * xwininfo until the main window and the issuer window are both up. It also runs --selftest.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace FacturaeZen.Tests;

public class StartTests
{
    /// <summary>The titles of the windows on the X display (xwininfo, from x11-utils).</summary>
    static string Windows()
    {
        using var xwininfo = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Output is read to the end before WaitForExit so a large tree cannot block xwininfo on a
        // full pipe.
        string tree = xwininfo.StandardOutput.ReadToEnd();
        xwininfo.WaitForExit();
        return tree;
    }

    [Fact]
    public void FirstStartOpensTheMainWindowWithTheWelcome()
    {
        string folder = Path.Combine(ProgramRun.TempFolder(), "datos");
        using var program = ProgramRun.Start(folder, null);
        try
        {
            string tree = "";
            // Up to 300 polls 100 ms apart, about 30 seconds plus xwininfo's own time, stopping
            // early once both titles are seen.
            for (int i = 0; i < 300 && !(tree.Contains("Facturae Zen – Nueva factura") && tree.Contains("Facturae Zen – Datos del emisor")); i++)
            {
                // If the program has quit, its standard output and error become the failure
                // message.
                Assert.False(program.HasExited, program.HasExited ? program.StandardOutput.ReadToEnd() + program.StandardError.ReadToEnd() : "");
                Thread.Sleep(100);
                tree = Windows();
            }
            Assert.Contains("Facturae Zen – Nueva factura", tree);
            Assert.Contains("Facturae Zen – Datos del emisor", tree);
            // The test never creates the datos subfolder itself.
            Assert.True(Directory.Exists(folder));
        }
        finally { program.Kill(); }
    }

    [Fact]
    public void SelfTestPasses()
    {
        var (code, output) = ProgramRun.Run(ProgramRun.TempFolder(), null, "--selftest");
        Assert.True(code == 0, output);
        Assert.Contains("Todo correcto", output);
    }
}
