using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace FacturaeZen;

/// <summary>
/// Certificados del almacén personal del usuario de Windows.
/// </summary>
static class Certificates
{
    /// <summary>Certificados con clave privada, válidos ahora mismo y que
    /// pueden firmar, los de caducidad más lejana primero.</summary>
    public static System.Collections.Generic.List<X509Certificate2> Usable()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        // OpenExistingOnly never creates the store. If the store does not exist, Open throws.
        store.Open(OpenFlags.OpenExistingOnly);
        // NotBefore and NotAfter are in local time, so they are compared with local now.
        var now = DateTime.Now;
        return store.Certificates.Cast<X509Certificate2>()
            .Where(c => c.HasPrivateKey && c.NotBefore <= now && now <= c.NotAfter && CanSign(c))
            .OrderByDescending(c => c.NotAfter)
            .ToList();
    }

    public static X509Certificate2? FindByThumbprint(string thumbprint)
    {
        if (thumbprint.Length == 0)
            return null;
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
        var now = DateTime.Now;
        // Applies the same filter as Usable, so a saved thumbprint only returns a certificate that
        // Usable would also list. The false argument skips chain validation.
        return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false)
            .Cast<X509Certificate2>()
            .FirstOrDefault(c => c.HasPrivateKey && c.NotBefore <= now && now <= c.NotAfter && CanSign(c));
    }

    /// <summary>
    /// Cuadro de Windows para elegir entre los certificados utilizables.
    /// Devuelve null si no se ha elegido.
    /// </summary>
    public static X509Certificate2? Pick(IntPtr owner)
    {
        var selected = X509Certificate2UI.SelectFromCollection(
            new X509Certificate2Collection(Usable().ToArray()),
            "Facturae Zen",
            "Seleccione el certificado con el que firmar la factura.",
            X509SelectionFlag.SingleSelection, owner);
        // Null when the user cancels or there is nothing to choose.
        return selected.Count > 0 ? selected[0] : null;
    }

    /// <summary>Sin extensión de uso de clave se admite; si la tiene, debe
    /// permitir el no repudio o la firma digital.</summary>
    static bool CanSign(X509Certificate2 c)
    {
        var keyUsage = c.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        return keyUsage == null || (keyUsage.KeyUsages &
            (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) != 0;
    }
}
