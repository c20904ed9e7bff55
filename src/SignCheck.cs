/*
 * Command-line checks for signed invoices. Sign rebuilds an input document through FacturaeReader
 * and FacturaeWriter, signs it with XadesSigner, saves it, then reloads it from disk for
 * reporting. Verify reports on each path it is given. Report is shared by both and prints the
 * signature result, any XSD problems and, when a ds:Signature element exists, each check from
 * XadesSigner.Check. Exit codes are 0 when everything passes, 1 on failure and 2 for missing
 * arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace FacturaeZen
{
    internal static class SignCheck
    {
        public static int Sign(string[] args, TextWriter output)
        {
            if (args.Length < 3)
            {
                output.WriteLine("Uso: --sign <entrada.xsig> <salida.xsig> [--thumbprint T | --test-cert]");
                return 2;
            }
            string input = args[1], outputPath = args[2];
            int thumbIndex = Array.IndexOf(args, "--thumbprint");
            // --test-cert wins over --thumbprint, which needs a value after it; otherwise the
            // first usable certificate is taken. Flags at index 0 are not matched, since that slot
            // holds the command.
            X509Certificate2 certificate = Array.IndexOf(args, "--test-cert") > 0
                ? TestCertificate()
                : thumbIndex > 0 && thumbIndex + 1 < args.Length
                    ? Certificates.FindByThumbprint(args[thumbIndex + 1])
                    : Certificates.Usable().FirstOrDefault();
            if (certificate == null)
            {
                output.WriteLine("No se encontró ningún certificado de firma válido.");
                return 1;
            }
            output.WriteLine("Certificado: " + certificate.Subject);
            var document = new XmlDocument { PreserveWhitespace = true };
            document.Load(input);
            var prepared = FacturaeWriter.Build(FacturaeReader.Read(document));
            var clock = Stopwatch.StartNew();
            XadesSigner.Sign(prepared, certificate, DateTimeOffset.Now);
            output.WriteLine($"Firmado en {clock.ElapsedMilliseconds} ms");
            File.WriteAllText(outputPath, prepared.OuterXml, new UTF8Encoding(false));
            output.WriteLine("Guardado: " + outputPath);
            // The saved file is read back so the report checks the bytes actually written, not the
            // in-memory document.
            var signed = new XmlDocument { PreserveWhitespace = true };
            signed.Load(outputPath);
            return Report(signed, output);
        }

        public static int Verify(string[] args, TextWriter output)
        {
            int fails = 0;
            foreach (string path in args.Skip(1))
            {
                output.WriteLine("== " + Path.GetFileName(path));
                var document = new XmlDocument { PreserveWhitespace = true };
                document.Load(path);
                if (Report(document, output) != 0) fails++;
            }
            // A single failing file, among any number of files, makes the exit code 1.
            return fails == 0 ? 0 : 1;
        }

        private static int Report(XmlDocument doc, TextWriter output)
        {
            string error = XadesSigner.Verify(doc);
            var problems = FacturaeSchema.Validate(doc);
            // Without a Signature element the per-item lines are skipped, but the error from
            // XadesSigner.Verify is still printed.
            if (doc.GetElementsByTagName("Signature", FacturaeWriter.DsNs).Count > 0)
            {
                foreach (var (name, ok) in XadesSigner.Check(doc))
                    output.WriteLine("   " + (ok ? "OK      " : "DISTINTO") + " " + name);
            }
            output.WriteLine(error == null ? "   Firma: válida" : "   Firma: " + error);
            foreach (string line in problems) output.WriteLine("   XSD: " + line);
            output.WriteLine(problems.Count == 0 ? "   XSD: válido" : $"   XSD: {problems.Count} errores");
            return error == null && problems.Count == 0 ? 0 : 1;
        }

        internal static X509Certificate2 TestCertificate()
        {
            var key = RSA.Create(2048);
            var request = new CertificateRequest(
                "CN=Facturae Zen PRUEBA, O=Pruebas, C=ES",
                key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Validity runs from one day before to one day after now, so signing at
            // DateTimeOffset.Now falls inside it.
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        }
    }
}
