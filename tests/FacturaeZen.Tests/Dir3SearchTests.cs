using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace FacturaeZen.Tests;

/// <summary>Builds and starts the FACe stand-in (stubs/FaceStandIn) on a free port of 127.0.0.1.</summary>
public sealed class StandInFixture : IDisposable
{
    public string Base { get; }
    readonly Process _process;

    public StandInFixture()
    {
        var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "FaceStandIn"))) root = root.Parent!;
        string output = ProgramRun.TempFolder();
        using (var build = Process.Start("dotnet", $"build \"{Path.Combine(root.FullName, "stubs", "FaceStandIn")}\" -nologo -v q -o \"{output}\"")!)
            build.WaitForExit();
        var free = new TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        _process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(output, "FaceStandIn.exe")}\" {port}") { UseShellExecute = false })!;
        Base = "http://127.0.0.1:" + port;
        // Waits until the stand-in accepts connections.
        for (int i = 0; i < 100; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }
}

public class Dir3SearchTests : IClassFixture<StandInFixture>
{
    readonly StandInFixture _face;
    public Dir3SearchTests(StandInFixture face) => _face = face;

    [Fact]
    public void FindsAccentedNameTypedWithoutAccentsWithTheNifFirst()
    {
        var env = new Dictionary<string, string> { ["FACTURAEZEN_FACE"] = _face.Base };
        var (code, output) = ProgramRun.Run(ProgramRun.TempFolder(), env, "--dir3", "caceres", "--nif", "P9999991A");
        Assert.Equal(0, code);
        var rows = output.Split('\n').Where(l => l.Contains(" | ")).Select(l => l.TrimEnd('\r')).ToList();
        Assert.Contains(rows, r => r.Contains("Cáceres") && r.EndsWith("P9999991A"));
        Assert.Contains(rows, r => r.Contains("Cáceres") && !r.EndsWith("P9999991A"));
        // The client's NIF comes before any other.
        Assert.Equal(rows.OrderByDescending(r => r.EndsWith("P9999991A")), rows);
        Assert.Contains(rows.Count + " relaciones.", output);
    }

    [Fact]
    public void OnlyLittleWordsAsksForAWord()
    {
        var (code, output) = ProgramRun.Run(ProgramRun.TempFolder(), null, "--dir3", "de la");
        Assert.Equal(2, code);
        Assert.Contains("Escriba alguna palabra del nombre", output);
    }
}
