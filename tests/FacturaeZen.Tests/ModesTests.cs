/*
 * Runs the console modes in a child process through ProgramRun.Run, each with its own temporary
 * data folder. The modes are --check, --importar-clientes with and without --simular, --ticketbai
 * on the PDF copied under Data beside the test assembly, --screens and --capturas. Each test
 * checks the exit code, the key output lines and the files written.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace FacturaeZen.Tests;

/// <summary>The console modes, run as a user runs them.</summary>
public class ModesTests
{
    /// <summary>
    /// The test assembly's output folder, where Data/ticketbai.pdf is found.
    /// </summary>
    static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;

    // An unsigned invoice as the program writes it, to a buyer with its three DIR3 centres.
    static void Write(string path, string number, string buyerNif) =>
        FacturaeWriter.Build(Sample.Invoice("FAC-2026-", number, Sample.Buyer(buyerNif, "Cliente " + number))).Save(path);

    [Fact]
    public void CheckRebuildsAnInvoiceIdentically()
    {
        string dir = ProgramRun.TempFolder(), file = Path.Combine(dir, "FAC-2026-1.xml");
        Write(file, "1", "P9999999G");
        var (code, output) = ProgramRun.Run(dir, null, "--check", file);
        Assert.True(code == 0, output);
        // --check on an unsigned invoice written by FacturaeWriter must pass the XSD and rebuild
        // the same content.
        Assert.Contains("OK: XSD válido, contenido idéntico", output);
    }

    [Fact]
    public void ImportClientsSimulatesThenAdds()
    {
        string data = ProgramRun.TempFolder(), old = ProgramRun.TempFolder();
        // Three invoices with different buyer NIFs plus an unreadable file. Cliente 3's NIF
        // 900000000 is not added and roto.xsig cannot be read, so 3 − 1 = 2 clients are expected.
        Write(Path.Combine(old, "FAC-2026-1.xsig"), "1", "P9999999G");
        Write(Path.Combine(old, "FAC-2026-2.xsig"), "2", "B12345674");
        Write(Path.Combine(old, "FAC-2026-3.xsig"), "3", "900000000");
        File.WriteAllText(Path.Combine(old, "roto.xsig"), "esto no es xml");

        // --simular only reports the count and must not create clientes.json.
        var (code, output) = ProgramRun.Run(data, null, "--importar-clientes", old, "--simular");
        Assert.True(code == 0, output);
        Assert.Contains("Simulación: se añadirían 2 clientes.", output);
        Assert.False(File.Exists(Path.Combine(data, "clientes.json")), output);

        (code, output) = ProgramRun.Run(data, null, "--importar-clientes", old);
        Assert.True(code == 0, output);
        Assert.Contains("No se pudo leer roto.xsig", output);
        Assert.Contains("NO AÑADIDO Cliente 3", output);
        Assert.Contains("Añadidos 2 clientes a clientes.json.", output);
        // Sorted so the check does not depend on the order the store keeps clients in.
        Assert.Equal(new[] { "B12345674", "P9999999G" }, new Store(data).Clients.Select(c => c.Nif).OrderBy(n => n));
    }

    [Fact]
    public void TicketBaiPdfIsReadAsAnInvoice()
    {
        // The path as typed in a shell, relative to the current folder.
        string before = Environment.CurrentDirectory;
        // The relative path resolves against the current folder, so this process moves there for
        // the run and finally moves back, as other tests share the process.
        Environment.CurrentDirectory = Base;
        try
        {
            var (code, output) = ProgramRun.Run(ProgramRun.TempFolder(), null, "--ticketbai", "Data/ticketbai.pdf");
            Assert.True(code == 0, output);
            // The line gives status, file, invoice number, issue date, operation date and line
            // count, in that column layout.
            Assert.Contains("OK       ticketbai.pdf  FAC-2026-7  30/04/2026 (op. 24/04/2026)  2 lín.", output);
            Assert.Contains("1 correctas, 0 con problemas", output);
        }
        finally { Environment.CurrentDirectory = before; }
    }

    [Fact]
    public void ScreensDriveTheWindowWithTheTicketBaiPdf()
    {
        string dir = ProgramRun.TempFolder();
        var (code, output) = ProgramRun.Run(ProgramRun.TempFolder(), null,
            "--screens", dir, "--ticketbai-pdf", Path.Combine(Base, "Data", "ticketbai.pdf"));
        Assert.True(code == 0, output);
        Assert.Contains("Todo correcto", output);
        Assert.Contains("OK     TicketBAI firmada", output);
        // A sample of the screenshots, checked by name in the folder given to --screens.
        foreach (string png in new[] { "0-bienvenida-emisor.png", "3-errores.png", "8-importada-ticketbai.png" })
            Assert.True(File.Exists(Path.Combine(dir, png)), png);
    }

    [Fact]
    public void PresentationScreenshotsAreWritten()
    {
        string dir = ProgramRun.TempFolder();
        var (code, output) = ProgramRun.Run(ProgramRun.TempFolder(), null, "--capturas", dir);
        Assert.True(code == 0, output);
        foreach (string png in new[] { "1-bienvenida.png", "2-factura.png", "3-errores.png" })
            Assert.True(File.Exists(Path.Combine(dir, png)), png);
    }
}
