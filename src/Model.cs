/*
 * Holds the invoice data model: the two parties with their addresses, contacts and administrative
 * centres, the invoice lines, the bank account, and the amounts derived from them. Amounts are
 * never stored; each is computed when read. A line cost is quantity times price rounded to 8
 * decimals. The invoice base adds those 8-decimal costs and rounds to cents only once. VAT at the
 * fixed rate is then taken on that rounded base, and Money.Round supplies the shared cent
 * rounding, with halves going away from zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FacturaeZen
{
    internal sealed class Address
    {
        public string Street { get; set; } = "";
        public string PostCode { get; set; } = "";
        public string Town { get; set; } = "";
        public string Province { get; set; } = "";
        /// <summary>
        /// Defaults to a three-letter country code, not a two-letter one.
        /// </summary>
        public string CountryCode { get; set; } = "ESP";
    }

    internal sealed class Contact
    {
        public string Web { get; set; } = "";
        public string Email { get; set; } = "";
        public string Person { get; set; } = "";
        /// <summary>
        /// True only when all three strings are empty; a property set to null would make Length
        /// throw here.
        /// </summary>
        public bool IsEmpty { get { return Web.Length == 0 && Email.Length == 0 && Person.Length == 0; } }
    }

    internal sealed class Centre
    {
        /// <summary>
        /// Role codes are two-digit strings and are compared by exact string equality in RoleName.
        /// </summary>
        public const string OficinaContable = "01";
        public const string OrganoGestor = "02";
        public const string UnidadTramitadora = "03";
        public const string OrganoProponente = "04";
        /// <summary>
        /// The three roles in RequiredRoles leave out OrganoProponente; XmlOrder adds it last.
        /// </summary>
        public static readonly string[] RequiredRoles = new[] { OrganoGestor, UnidadTramitadora, OficinaContable };
        /// <summary>Orden XSD de AdministrativeCentres: gestor, tramitadora, contable, proponente.</summary>
        public static readonly string[] XmlOrder = new[] { OrganoGestor, UnidadTramitadora, OficinaContable, OrganoProponente };

        /// <summary>
        /// An unknown code is still named, e.g. "07" gives "Función 07"; a null role also falls to
        /// the default branch.
        /// </summary>
        public static string RoleName(string role)
        {
            switch (role)
            {
                case OficinaContable: return "Oficina contable";
                case OrganoGestor: return "Órgano gestor";
                case UnidadTramitadora: return "Unidad tramitadora";
                case OrganoProponente: return "Órgano proponente";
                default: return "Función " + role;
            }
        }

        public string Role { get; set; } = "";
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Unlike Party.Address this has no default, so a centre may carry a null address.
        /// </summary>
        public Address Address { get; set; }
    }

    internal sealed class Party
    {
        /// <summary>
        /// PersonType defaults to "J", and IsIndividual is true only for "F"; ResidenceType
        /// defaults to "R".
        /// </summary>
        public string PersonType { get; set; } = "J";
        public string ResidenceType { get; set; } = "R";
        public string Nif { get; set; } = "";
        public string CorporateName { get; set; } = "";
        public string TradeName { get; set; } = "";
        public string Name { get; set; } = "";
        public string FirstSurname { get; set; } = "";
        public string SecondSurname { get; set; } = "";
        public Address Address { get; set; } = new Address();
        public Contact Contact { get; set; } = new Contact();
        public List<Centre> Centres { get; set; } = new List<Centre>();

        public bool IsIndividual { get { return PersonType == "F"; } }
    }

    internal sealed class InvoiceLine
    {
        public string Description { get; set; } = "";
        public string AdditionalInfo { get; set; } = "";
        public string FileReference { get; set; } = "";
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }

        /// <summary>TotalCost del XSD: Quantity * Price redondeado a 8 decimales.</summary>
        public decimal TotalCost
        {
            // Example: Quantity 3 and UnitPrice 0.333333333 give 0.999999999, which rounds to
            // 1.00000000.
            get { return Math.Round(Quantity * UnitPrice, 8, MidpointRounding.AwayFromZero); }
        }

        /// <summary>GrossAmount y TaxableBase del XSD: TotalCost a 2 decimales.</summary>
        public decimal LineBase { get { return Money.Round(TotalCost); } }

        /// <summary>Cuota de esta línea.</summary>
        public decimal TaxAmount { get { return Money.Round(LineBase * Invoice.VatRate / 100m); } }
    }

    internal sealed class BankAccount
    {
        public string Iban { get; set; } = "";
        public string Bic { get; set; } = "";
        public Address Address { get; set; } = new Address();

        /// <summary>Posiciones 9–12 del IBAN: el código de sucursal.</summary>
        public string BranchCode
        {
            get
            {
                string v = Iban.Replace(" ", "");
                // Spaces are removed before counting, so "ES00 1111 2222 3333" becomes
                // "ES0011112222…" and yields "2222"; fewer than 12 characters gives "".
                return v.Length >= 12 ? v.Substring(8, 4) : "";
            }
        }
    }

    internal sealed class Invoice
    {
        /// <summary>
        /// Both InvoiceLine.TaxAmount and Invoice.TaxAmount read this one rate, so every line is
        /// taxed at it.
        /// </summary>
        public const decimal VatRate = 21m;

        public string Series { get; set; } = "";
        public string Number { get; set; } = "";
        /// <summary>
        /// Set when the object is constructed, from the machine's local date.
        /// </summary>
        public DateTime IssueDate { get; set; } = DateTime.Today;
        public DateTime? OperationDate { get; set; }
        public Party Seller { get; set; } = new Party();
        public Party Buyer { get; set; } = new Party();
        public List<InvoiceLine> Lines { get; set; } = new List<InvoiceLine>();
        public BankAccount Bank { get; set; } = new BankAccount();

        /// <summary>
        /// Joined with no separator: series "A" and number "15" give "A15".
        /// </summary>
        public string FullNumber { get { return Series + Number; } }

        /// <summary>Base imponible: suma de los costes de línea, redondeada a céntimo.</summary>
        public decimal TaxableBase { get { return Money.Round(Lines.Sum(l => l.TotalCost)); } }

        /// <summary>Cuota del IVA calculada sobre la base imponible.</summary>
        public decimal TaxAmount { get { return Money.Round(TaxableBase * VatRate / 100m); } }
        /// <summary>
        /// Both parts are already rounded to cents, so the sum needs no further rounding. Example:
        /// one line of 1 × 10.005 gives base 10.01 and tax 2.1021 → 2.10, so the total is 12.11.
        /// Summing each line's TaxAmount can differ from this tax by cents.
        /// </summary>
        public decimal Total { get { return TaxableBase + TaxAmount; } }
    }

    internal static class Money
    {
        /// <summary>
        /// Halves go away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
        /// </summary>
        public static decimal Round(decimal value) { return Math.Round(value, 2, MidpointRounding.AwayFromZero); }
    }
}
