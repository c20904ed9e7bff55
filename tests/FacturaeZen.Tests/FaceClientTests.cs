/*
 * Sends a signed invoice to a FaceStandIn, from the command line and from FaceSendForm. xUnit
 * builds a new instance per test, so each test gets its own setup. The constructor makes a
 * temporary data folder and a test certificate, installed into the user's My store with certmgr.
 * It also signs an invoice with that certificate and registers it in a Store as FAC-2026-7 along
 * with the issuer. The tests then read the FaceRegistry and FaceEnvironment written against that
 * record. Dispose stops the server, removes the certificate from the store and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Xunit;

namespace FacturaeZen.Tests;

/// <summary>--face against the FACe stand-in, with an invoice signed by a certificate in the
/// user's store (Mono's store here), registered in the program's data folder.</summary>
public sealed class FaceClientTests : IDisposable
{
    readonly string _folder = ProgramRun.TempFolder();
    readonly FaceStandIn _face = new();
    readonly Dictionary<string, string> _env;
    readonly X509Certificate2 _cert = SignCheck.TestCertificate();
    readonly string _file;

    public FaceClientTests()
    {
        _env = new Dictionary<string, string> { ["FACTURAEZEN_FACE"] = _face.Base };

        string pfx = Path.Combine(_folder, "prueba.pfx");
        // The PFX password "x" is the one passed to certmgr with -p below.
        File.WriteAllBytes(pfx, _cert.Export(X509ContentType.Pfx, "x"));
        using (var certmgr = Process.Start(new ProcessStartInfo("certmgr", "-add -c -p x My \"" + pfx + "\"") { UseShellExecute = false, RedirectStandardOutput = true })!)
        {
            // Output is drained before WaitForExit so a full pipe cannot block certmgr.
            certmgr.StandardOutput.ReadToEnd();
            certmgr.WaitForExit();
        }

        _file = Sample.Signed(_folder, Sample.Invoice("FAC-2026-", "7", Sample.Buyer()), _cert);
        var store = new Store(_folder);
        store.SaveEmisor(SelfTest.TestEmisor());
        // Recorded expects exactly this one invoice, whose File is the signed invoice sent by
        // every test.
        store.AddInvoice(new IssuedInvoice { FullNumber = "FAC-2026-7", Series = "FAC-2026-", Number = "7", Date = "2026-10-14", File = _file });
    }

    /// <summary>
    /// A new Store is built on each call, and Single fails unless exactly one invoice is recorded.
    /// </summary>
    IssuedInvoice Recorded() => new Store(_folder).Invoices.Single();

    [Fact]
    public void RegistryIsRecordedAndATestSendKeepsTheRealOne()
    {
        var (code, output) = ProgramRun.Run(_folder, _env, "--face", _file, "--real");
        Assert.True(code == 0, output);
        // Substring(15) drops the 15 characters of "Registro FACe: ", leaving only the registry
        // number.
        string registry = output.Split('\n').Single(l => l.StartsWith("Registro FACe: ")).Substring(15).Trim();
        Assert.Equal(registry, Recorded().FaceRegistry);

        (code, output) = ProgramRun.Run(_folder, _env, "--face", _file);
        Assert.True(code == 0, output);
        // The second run has no --real. Its output must not repeat the real registry, and the
        // recorded registry and environment must remain those of the real send.
        Assert.DoesNotContain(registry, output);
        Assert.Equal(registry, Recorded().FaceRegistry);
        Assert.Equal("real", Recorded().FaceEnvironment);
    }

    [Fact]
    public void SameNumberTwiceIsRefused()
    {
        var (code, output) = ProgramRun.Run(_folder, _env, "--face", _file);
        Assert.True(code == 0, output);
        (code, output) = ProgramRun.Run(_folder, _env, "--face", _file);
        Assert.Equal(1, code);
        Assert.Contains("FACe no ha aceptado la factura: La factura FAC-2026-7 ya está registrada en FACe con el número", output);
    }

    [Fact]
    public void TheWindowSendsAndRecordsTheRegistry()
    {
        // FaceSendForm runs in this process, so the address goes into this process's environment;
        // finally clears it again for the tests that follow.
        Environment.SetEnvironmentVariable("FACTURAEZEN_FACE", _face.Base);
        try
        {
            var store = new Store(_folder);
            using var form = new FaceSendForm(store, _file);
            form.Show();
            Assert.True(form.CanSend, form.StatusText);
            var sending = form.SendAsync();
            // The window goes on with its message loop while FACe answers.
            while (!sending.IsCompleted) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(10); }
            string registry = Recorded().FaceRegistry;
            Assert.NotEqual("", registry);
            Assert.Contains(registry, form.StatusText);
            // A send from the window is recorded under the "pruebas" environment.
            Assert.Equal("pruebas", Recorded().FaceEnvironment);
        }
        finally { Environment.SetEnvironmentVariable("FACTURAEZEN_FACE", null); }
    }

    public void Dispose()
    {
        _face.Dispose();
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // Takes the installed certificate out of the user's store again, so runs do not pile up
        // copies.
        store.Remove(_cert);
        Directory.Delete(_folder, true);
    }
}
