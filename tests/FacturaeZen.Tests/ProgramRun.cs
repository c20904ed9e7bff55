using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// Windows Forms under Mono keeps one UI thread: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FacturaeZen.Tests;

/// <summary>Runs FacturaeZen.exe as a user runs it from a shell: under Mono off Windows,
/// with MONO_IOMAP=all and its own data folder.</summary>
internal static class ProgramRun
{
    public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FacturaeZen.exe");

    public static (int Code, string Output) Run(string dataFolder, IDictionary<string, string>? env, params string[] args)
    {
        using var process = Start(dataFolder, env, args);
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>Starts the program and leaves it running, its output redirected.</summary>
    public static Process Start(string dataFolder, IDictionary<string, string>? env, params string[] args)
    {
        bool mono = Type.GetType("Mono.Runtime") != null;
        var info = new ProcessStartInfo(mono ? "mono" : Exe)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        var all = new List<string>();
        if (mono) all.Add(Exe);
        all.AddRange(args);
        info.Arguments = string.Join(" ", all.ConvertAll(a => "\"" + a.Replace("\"", "\\\"") + "\""));
        info.EnvironmentVariables["FACTURAEZEN_DATA"] = dataFolder;
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        if (env != null)
            foreach (var kv in env) info.EnvironmentVariables[kv.Key] = kv.Value;
        return Process.Start(info)!;
    }

    /// <summary>A new empty folder under the temporary folder.</summary>
    public static string TempFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "FacturaeZen-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>The FACe stand-in (stubs/FaceStandIn, copied beside the tests) on a free port of
/// 127.0.0.1.</summary>
public sealed class FaceStandIn : IDisposable
{
    public string Base { get; }
    readonly Process _process;

    public FaceStandIn()
    {
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FaceStandIn.exe");
        bool mono = Type.GetType("Mono.Runtime") != null;
        _process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + port)
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        _process.StandardOutput.ReadLine();   // it says when it listens
        Base = "http://127.0.0.1:" + port;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
