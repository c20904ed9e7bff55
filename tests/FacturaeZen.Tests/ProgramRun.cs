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

/// <summary>Sample data: SelfTest's emisor invoicing Villaejemplo, whose three DIR3 centres the
/// FACe stand-in knows.</summary>
internal static class Sample
{
    public static Party Buyer(string nif = "P9999999G", string name = "AYUNTAMIENTO DE VILLAEJEMPLO") => new()
    {
        Nif = nif, CorporateName = name,
        Address = new Address { Street = "PLAZA MAYOR 1", PostCode = "28046", Town = "MADRID", Province = "MADRID" },
        Centres =
        {
            new Centre { Role = "02", Code = "L01999991", Name = "AYUNTAMIENTO DE VILLAEJEMPLO" },
            new Centre { Role = "03", Code = "GE0000163", Name = "U.T. CONTRATACION" },
            new Centre { Role = "01", Code = "GE0000164", Name = "INTERVENCION DE VILLAEJEMPLO" },
        },
    };

    /// <summary>One line of 1 × 100, dated 14/10/2026.</summary>
    public static Invoice Invoice(string series, string number, Party buyer)
    {
        EmisorData e = SelfTest.TestEmisor();
        return new Invoice
        {
            Series = series, Number = number, IssueDate = new DateTime(2026, 10, 14), Seller = e.Seller, Bank = e.Bank, Buyer = buyer,
            Lines = { new InvoiceLine { Description = "Servicio", Quantity = 1, UnitPrice = 100 } },
        };
    }

    /// <summary>The invoice signed with the certificate, saved in the folder as the program saves it.</summary>
    public static string Signed(string folder, Invoice invoice, System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
    {
        var doc = FacturaeWriter.Build(invoice);
        XadesSigner.Sign(doc, cert, DateTimeOffset.Now);
        string path = Path.Combine(folder, invoice.FullNumber + ".xsig");
        File.WriteAllText(path, doc.OuterXml, new System.Text.UTF8Encoding(false));
        return path;
    }
}
