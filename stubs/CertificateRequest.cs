// Stand-in for .NET Framework's System.Security.Cryptography.X509Certificates.CertificateRequest,
// which Mono lacks (TypeLoadException). Compiled into the program only off Windows; it has just
// what SignCheck.TestCertificate calls, and makes a real self-signed certificate with Mono.Security.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FacturaeZen;

internal sealed class CertificateRequest
{
    readonly string _subject;
    readonly RSA _key;
    readonly HashAlgorithmName _hash;

    /// <summary>Only PKCS#1 padding is made, the one the program asks for.</summary>
    public CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        _subject = subjectName;
        _key = key;
        _hash = hashAlgorithm;
    }

    /// <summary>Signs the certificate with its own key and attaches that key, so it can sign.</summary>
    public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        while (true)
        {
            var builder = new Mono.Security.X509.X509CertificateBuilder(3)
            {
                SerialNumber = Guid.NewGuid().ToByteArray(),
                IssuerName = _subject,
                SubjectName = _subject,
                NotBefore = notBefore.UtcDateTime,
                NotAfter = notAfter.UtcDateTime,
                SubjectPublicKey = _key,
                Hash = _hash.Name,
            };
            // A PKCS#12 with the key gives a certificate whose private key the framework finds.
            var pfx = new Mono.Security.X509.PKCS12 { Password = "" };
            pfx.AddCertificate(new Mono.Security.X509.X509Certificate(builder.Sign(_key)));
            pfx.AddPkcs8ShroudedKeyBag(_key);
            var certificate = new X509Certificate2(pfx.GetBytes(), "", X509KeyStorageFlags.Exportable);
            if (certificate.HasPrivateKey)
                return certificate;
            // Mono attaches no key one of whose numbers starts with a zero byte (about one in a
            // hundred). The only caller's key is a throwaway one: it gets a new pair and the
            // certificate is made again.
            using var fresh = RSA.Create();
            _key.ImportParameters(fresh.ExportParameters(true));
        }
    }
}
