/*
 * Runs the application's self-check and reports each result to the given writer. Checks cover
 * field validation, amount parsing, invoice numbering, Facturae XML writing and reading, TicketBAI
 * PDF import, DIR3 search helpers, FACe SOAP signing, store persistence and migration from the old
 * data folders. Every check goes through one shared closure that prints a line and counts
 * failures, so the final summary and the exit code come from that single counter. Tests that touch
 * disk work in a fresh temporary folder named with a GUID and delete it in a finally block. The
 * private helpers at the end build the fixture emisor, buyers, fake PDF fields and saved invoices
 * that the checks compare against.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FacturaeZen {
	/// <summary>
	/// Comprobación de la aplicación. Escribe "Todo correcto" si no hay fallos;
	/// devuelve 0 si todo es correcto y 1 en caso contrario.
	/// </summary>
	internal static class SelfTest {
		/// <summary>
		/// Returns 0 when no check failed and 1 otherwise. The blocks run in a fixed order, but
		/// each block builds its own data, so reordering them changes only the order of the printed
		/// lines.
		/// </summary>
		public static int Run(TextWriter output) {
			// Captured by the check closure below, so each failing check adds one to it, including
			// checks inside loops.
			int failed = 0;
			// Prints a fixed-width "OK" or "FALLO" label followed by the check name. A check that
			// throws instead of returning false ends the whole run with an exception, and no
			// summary line is printed.
			Action<string, bool> check = (name, ok) => {
				output.WriteLine((ok ? "OK     " : "FALLO  ") + name);
				if (!ok) { failed++; }
			};
			// Builds a throwaway store holding only the invoice "first", dated "date". It returns
			// the number proposed for the date "day". The folder is deleted even when a step throws.
			Func<string, string, string, string> next = (first, date, day) => {
				// The "N" GUID format gives 32 hex digits with no hyphens, which keeps the folder
				// name unique for each call.
				string tmp = Path.Combine(Path.GetTempPath(), "FacturaeZen-selftest-" + Guid.NewGuid().ToString("N"));
				try {
					Store st = new Store(tmp);
					string s, n;
					// Only the split is used here. The validation message is ignored because each
					// caller passes a number that the invoice-number checks accept.
					Validation.InvoiceNumber(first, out s, out n);
					st.AddInvoice(new IssuedInvoice { FullNumber = first, Series = s, Number = n, Date = date });
					// The day is parsed with the invariant culture, so the test does not depend on
					// the machine's date settings.
					return st.ProposedNumber(DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture));
				} finally { Directory.Delete(tmp, true); }
			};

			// 1. Validaciones
			foreach (string nif in new string[] { "B12345674", "P9999999G", "12345678Z", "X1234567L", "b-12345674", "P 9999999 G" }) {
				// A null result means valid. The list shows that lowercase letters, hyphens and
				// spaces must be accepted, because "b-12345674" and "P 9999999 G" differ from
				// valid entries only in formatting.
				check("NIF válido " + nif, Validation.Nif(nif) == null);
			}
			foreach (string nif in new string[] { "B12345675", "P9999999H", "12345678A", "X1234567A", "123", "" }) {
				// Each of the first four entries matches a valid NIF above except for its final
				// character, so these checks exercise the control character. The empty string and
				// "123" exercise the length rule.
				check("NIF no válido '" + nif + "'", Validation.Nif(nif) != null);
			}
			// IBANs with and without spaces must both pass. Changing only the last digit must fail
			// the IBAN mod-97 check.
			check("IBAN válido", Validation.Iban("ES91 2100 0418 4502 0005 1332") == null);
			check("IBAN sin espacios válido", Validation.Iban("ES7921000813610123456789") == null);
			check("IBAN con una cifra cambiada", Validation.Iban("ES91 2100 0418 4502 0005 1333") != null);
			check("IBAN corto", Validation.Iban("ES91 2100 0418") != null);
			// The formatter must uppercase the text and group it in blocks of four, the same form
			// used in TestEmisor.
			check("IBAN formateado", Validation.FormatIban("es9121000418450200051332") == "ES91 2100 0418 4502 0005 1332");
			check("BIC 11", Validation.Bic("CAIXESBBXXX") == null);
			check("BIC 8", Validation.Bic("CAIXESBB") == null);
			check("BIC erróneo", Validation.Bic("CAIX") != null);
			check("CP 28046", Validation.PostCode("28046") == null);
			check("CP 2804", Validation.PostCode("2804") != null);
			check("Correo válido", Validation.Email("info@empresa.es") == null);
			check("Correo vacío permitido", Validation.Email("") == null);
			check("Correo erróneo", Validation.Email("info@empresa") != null);
			// The limit is 20, so 21 'x' characters fail, while "EXP-2026/0001234567" has 19
			// characters and passes.
			check("Longitud máxima", Validation.MaxLength(new string('x', 21), 20) != null && Validation.MaxLength("EXP-2026/0001234567", 20) == null);

			// 2. Importes
			foreach (Tuple<string, decimal> pair in new Tuple<string, decimal>[] {
					new Tuple<string, decimal>("12548,51", 12548.51m), new Tuple<string, decimal>("12.548,51", 12548.51m),
					new Tuple<string, decimal>("12548.51", 12548.51m), new Tuple<string, decimal>("1500", 1500m),
					new Tuple<string, decimal>("1,5", 1.5m), new Tuple<string, decimal>("1.234.567", 1234567m),
					new Tuple<string, decimal>("2,5 €", 2.5m) }) {
				// The cases show that a comma is always a decimal mark. A single dot followed by
				// two digits ("12548.51") is also a decimal mark. Repeated dots in "1.234.567" are
				// thousands separators, and a trailing euro sign is ignored.
				string text = pair.Item1;
				decimal expected = pair.Item2;
				decimal value;
				check("Importe '" + text + "' = " + expected, Amounts.Parse(text, 6, out value) == null && value == expected);
			}
			// "1.500" must be rejected even though "1.234.567" is accepted, because a lone dot
			// followed by exactly three digits could be read either way. "1,2,3" and "1.234,5.6"
			// fail because their separators are mixed or repeated.
			foreach (string bad in new string[] { "1.500", "abc", "1,2,3", "1.234,5.6", "" }) {
				decimal value;
				check("Importe no válido '" + bad + "'", Amounts.Parse(bad, 6, out value) != null);
			}
			decimal ignore;
			check("Máximo de decimales", Amounts.Parse("1,23456", 4, out ignore) != null);
			// The output uses Spanish formatting: a dot for thousands, a comma for decimals, and a
			// space before the euro sign.
			check("Formato 12.548,51 €", Amounts.Money(12548.51m) == "12.548,51 €");

			// 3. DIR3
			check("DIR3 GE0000163", Validation.Dir3("GE0000163") == null && Validation.Dir3("ge0000163") == null);
			// Codes are accepted in either letter case. The nine-character "GE0000163" passes and
			// the five-character "E0486" does not.
			check("DIR3 corto no válido", Validation.Dir3("E0486") != null);

			// 4. Números de factura
			{
				string s; string n;
				// The series is everything up to the trailing run of digits, and the number is
				// that run with its leading zeros kept. For example, "2026-001" splits into
				// "2026-" and "001".
				check("Número FAC-2026-90", Validation.InvoiceNumber("FAC-2026-90", out s, out n) == null && s == "FAC-2026-" && n == "90");
				check("Número 2026-001", Validation.InvoiceNumber("2026-001", out s, out n) == null && s == "2026-" && n == "001");
				check("Número 125 sin serie", Validation.InvoiceNumber("125", out s, out n) == null && s == "" && n == "125");
				// A value with no trailing digits has no number part, so it must be rejected.
				check("Número sin cifras al final", Validation.InvoiceNumber("FAC-2026-", out s, out n) != null);
				check("Número con / no válido", Validation.InvoiceNumber("FAC/2026/90", out n, out s) != null);
			}

			// Líneas negativas, XML y fecha de operación
			{
				// Two lines, 9437.55 and -3000, give a base of 6437.55. At 21 % the tax is
				// 1351.8855, which rounds to 1351.89, and the total is 7789.44.
				Invoice invoice = new Invoice {
					Series = "FAC-2026-", Number = "7", IssueDate = new DateTime(2026, 4, 30), OperationDate = new DateTime(2026, 4, 24),
					Seller = TestEmisor().Seller, Bank = TestEmisor().Bank, Buyer = TestBuyer("P9999999G", "AYUNTAMIENTO DE VILLAEJEMPLO"),
					Lines = {
						new InvoiceLine { Description = "Servicio", Quantity = 1m, UnitPrice = 9437.55m },
						new InvoiceLine { Description = "Gastos fijos", Quantity = 1m, UnitPrice = -3000m }
					}
				};
				check("Línea negativa: base 6437,55, IVA 1351,89, total 7789,44",
					invoice.TaxableBase == 6437.55m && invoice.TaxAmount == 1351.89m && invoice.Total == 7789.44m);

				XmlDocument xml = FacturaeWriter.Build(invoice);
				// Validate returns a list of schema errors, so an empty list means the document
				// conforms to the Facturae schema even with a negative line.
				check("Línea negativa: XSD válido", FacturaeSchema.Validate(xml).Count == 0);
				// With no withholding, the TaxesWithheld element is left out entirely. The total
				// still carries TotalTaxesWithheld as "0.00", with a dot as the decimal mark and
				// two decimals.
				check("XML: sin retención, InvoiceTotal 7789.44", xml.SelectSingleNode("//TaxesWithheld") == null
					&& xml.SelectSingleNode("//InvoiceTotals/TotalTaxesWithheld")?.InnerText == "0.00"
					&& xml.SelectSingleNode("//InvoiceTotals/InvoiceTotal")?.InnerText == "7789.44");
				check("XML: fecha de operación", xml.SelectSingleNode("//InvoiceIssueData/OperationDate")?.InnerText == "2026-04-24");

				// Reading the just-built XML back must recover the operation date and the same
				// total, which proves the writer and reader agree on format.
				Invoice back = FacturaeReader.Read(xml);
				check("Fecha de operación se lee de vuelta", back.OperationDate == new DateTime(2026, 4, 24) && back.Total == 7789.44m);
				// Setting the operation date equal to the issue date must make the writer drop the
				// element.
				invoice.OperationDate = invoice.IssueDate;
				check("Fecha de operación igual a la de factura: no se escribe", FacturaeWriter.Build(invoice).SelectSingleNode("//OperationDate") == null);

				Invoice rounding = new Invoice {
					Lines = {
						new InvoiceLine { Quantity = 1m, UnitPrice = 100.005m },
						new InvoiceLine { Quantity = 1m, UnitPrice = 100.005m }
					}
				};
				// Each line keeps 100.005 unrounded, and the base rounds only the sum. 100.005 +
				// 100.005 = 200.010, which gives 200.01. Rounding each line first could give a
				// different result.
				check("Base = suma de las líneas redondeada una vez (200,01, como TicketBAI)", rounding.TaxableBase == 200.01m && rounding.Lines[0].TotalCost == 100.005m);
			}

			// Código postal y población
			{
				// The second address line is read as postal code, town and province. The last word
				// becomes the province, and everything between the code and that word becomes the
				// town.
				Address a = TicketBaiImport.SpanishAddress("CALLE MAYOR 1", "20018 DONOSTIA-SAN SEBASTIAN GIPUZKOA");
				check("Dirección: CP, población y provincia", a.PostCode == "20018" && a.Town == "DONOSTIA-SAN SEBASTIAN" && a.Province == "GIPUZKOA");
				Address b = TicketBaiImport.SpanishAddress("X", "01001 VITORIA-GASTEIZ ARABA/ALAVA");
				// A slash inside the last word keeps "ARABA/ALAVA" together as a single province.
				check("Dirección: provincia con barra", b.Town == "VITORIA-GASTEIZ" && b.Province == "ARABA/ALAVA");
				Address c = TicketBaiImport.SpanishAddress("X", "28013 MADRID");
				// With only one word after the code, that word serves as both town and province.
				check("Dirección: población = provincia", c.Town == "MADRID" && c.Province == "MADRID");
				Address d = TicketBaiImport.SpanishAddress("X", "48999 VILLAEJEMPLO");
				// Here the province comes from the postal code prefix 48 and is returned as
				// "Bizkaia" in mixed case. In the MADRID case above, the town text itself is used
				// as the province.
				check("Dirección: provincia por el código postal", d.Town == "VILLAEJEMPLO" && d.Province == "Bizkaia");
			}

			// Nombre de persona física
			{
				Party nie = new Party { Nif = "X1234567L" };
				// Both parties are split from the same kind of text. The NIF type chooses the
				// rule: the NIE gets one surname, while the DNI gets two surnames followed by the
				// given names.
				TicketBaiImport.SplitPersonName("SMITH JOHN PAUL", nie);
				Party dni = new Party { Nif = "12345678Z" };
				TicketBaiImport.SplitPersonName("GARCIA LOPEZ ANA MARIA", dni);
				check("Nombre de persona (NIE: un apellido; DNI: dos)",
					nie.FirstSurname == "SMITH" && nie.Name == "JOHN PAUL"
					&& dni.FirstSurname == "GARCIA" && dni.SecondSurname == "LOPEZ" && dni.Name == "ANA MARIA");
			}

			// Lectura de TicketBAI. Se comprueban los importes del PDF y se rechazan
			// las facturas con descuento, retención o IVA distinto del 21 %.
			{
				// PDF numbers use Spanish separators, may keep up to four decimals, and may end
				// with "€" or "%". The value 11419.4355 is 9437.55 × 1.21.
				check("Importes del PDF", TicketBaiImport.Number("11.419,4355 €") == 11419.4355m
					&& TicketBaiImport.Number("-3.000,00") == -3000m
					&& TicketBaiImport.Number("21%") == 21m);

				TicketBaiImport.Result result = TicketBaiImport.Parse(FakeTicketBai());
				Invoice read = result.Invoice;
				// The check name includes every problem and note, so a failure shows why the parse
				// went wrong.
				check("TicketBAI: sin problemas, totales iguales: " + string.Join(" | ", result.Problems.Concat(result.Notes)), result.Problems.Count == 0 && result.TotalsMatch);
				// The PDF shows "FAC-2026- 7" with a space, and the parse must still split it into
				// series "FAC-2026-" and number "7".
				check("TicketBAI: número y fechas", read.Series == "FAC-2026-" && read.Number == "7" && read.IssueDate == new DateTime(2026, 4, 30)
					&& read.OperationDate == new DateTime(2026, 4, 24));
				// The seller's NIF is a NIE, so the seller must be marked as an individual and the
				// name split with the one-surname rule.
				check("TicketBAI: emisor persona física", read.Seller.Nif == "X1234567L" && read.Seller.IsIndividual && read.Seller.FirstSurname == "SMITH"
					&& read.Seller.Address.Province == "GIPUZKOA" && read.Seller.Contact.Email == "john@ejemplo.es");
				check("TicketBAI: receptor", read.Buyer.Nif == "B12345674" && read.Buyer.CorporateName == "EJEMPLO SOFTWARE S.L." && read.Buyer.Address.Town == "MADRID");
				check("TicketBAI: dos líneas, una negativa", read.Lines.Count == 2 && read.Lines[1].UnitPrice == -3000m && read.Total == 7789.44m);

				List<PdfField> withheld = FakeTicketBai();
				// A 15 % withholding on 6437.55 is 965.6325, shown as -965,63. Its presence alone
				// must produce a problem that mentions withholding.
				withheld.Add(new PdfField(211.3, 182.3, 222, "Atxikipena / Retención (15%):"));
				withheld.Add(new PdfField(436.2, 181.3, 84, "-965,63 €"));
				check("TicketBAI: factura con retención rechazada", TicketBaiImport.Parse(withheld).Problems.Any(x => x.Contains("retención")));

				List<PdfField> discount = FakeTicketBai();
				// Adds a value at X 364.2 on the first line's row, between the unit price and
				// amount columns. The parser must report this as a discount problem.
				discount.Add(new PdfField(364.2, 629.4, 20, "10"));
				check("TicketBAI: descuento rechazado", TicketBaiImport.Parse(discount).Problems.Any(x => x.Contains("descuento")));

				// Replaces only the fields with X between 455 and 462, which are the two "21" VAT
				// cells, with "10".
				List<PdfField> otherVat = FakeTicketBai().Select(f => f.X > 455 && f.X < 462 ? new PdfField(f.X, f.Y, f.Width, "10") : f).ToList();
				check("TicketBAI: IVA distinto de 21 % rechazado", TicketBaiImport.Parse(otherVat).Problems.Any(x => x.Contains("IVA")));
				// A page with none of the expected fields must yield exactly one problem rather
				// than one for each missing item.
				check("TicketBAI: otro PDF rechazado", TicketBaiImport.Parse(new List<PdfField> { new PdfField(10, 10, 10, "Hola") }).Problems.Count == 1);
			}

			// Búsqueda en el DIR3: palabras significativas, variantes con acento y
			// conversión a mayúsculas y minúsculas.
			check("DIR3: palabras significativas", string.Join(",", Dir3Search.Words("Ayuntamiento de Cáceres")) == "AYUNTAMIENTO,CACERES");
			// Common connecting words such as "de" stay lowercase. No accent is added here, since
			// "Aerea" stays as written.
			check("DIR3: mayúsculas habituales", Dir3Search.SmartTitle("AGENCIA ESTATAL DE SEGURIDAD AEREA") == "Agencia Estatal de Seguridad Aerea");
			// Each unaccented word must produce candidates with the accented letter, including ñ
			// for n.
			check("DIR3: variantes con acento", Dir3Search.AccentVariants("Caceres").Contains("Cáceres")
				&& Dir3Search.AccentVariants("Pais").Contains("País")
				&& Dir3Search.AccentVariants("Logrono").Contains("Logroño"));

			// FACe: firma del sobre SOAP con el certificado (resúmenes SHA-512)
			{
				// The fixed UTC time makes the Timestamp's Created value predictable, so it can be
				// compared exactly below.
				X509Certificate2 cert = SignCheck.TestCertificate();
				XmlDocument env = FaceClient.BuildSignedEnvelope(cert, "<web:consultarEstados></web:consultarEstados>",
					new DateTime(2026, 10, 14, 10, 0, 0, DateTimeKind.Utc), "https://ws.face.gob.es/proveedores/v1/factura");
				XmlNamespaceManager ns = new XmlNamespaceManager(env.NameTable);
				ns.AddNamespace("ds", FacturaeWriter.DsNs);
				ns.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
				ns.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
				List<XmlElement> references = env.SelectNodes("//ds:Reference", ns).Cast<XmlElement>().ToList();
				// Each Reference URI starts with "#". Stripping that character gives the wsu:Id of
				// the signed element, and its digest is recomputed and compared with the stored
				// DigestValue. Exactly two references are required.
				bool digestsOk = references.Count == 2 && references.All(r =>
					FaceClient.Digest(env.SelectSingleNode("//*[@wsu:Id='" + r.GetAttribute("URI").Substring(1) + "']", ns)) == r.SelectSingleNode("ds:DigestValue", ns).InnerText);
				check("FACe: referencias al Timestamp y al Body con resumen SHA-512 correcto",
					digestsOk && env.SelectSingleNode("//wsu:Timestamp/wsu:Created", ns)?.InnerText == "2026-10-14T10:00:00Z");
				// The signed bytes are rebuilt from SignedInfo with the same canonicalization
				// helper that the client uses, so the verification below checks those exact bytes.
				byte[] signedInfo = FaceClient.Canonical(env.SelectSingleNode("//ds:SignedInfo", ns), true);
				byte[] signature = Convert.FromBase64String(env.SelectSingleNode("//ds:SignatureValue", ns).InnerText);
				// The check verifies the signature with PKCS#1 v1.5 and SHA-512 using only the
				// public key. It also confirms that the BinarySecurityToken carries the
				// certificate's raw bytes.
				using (RSA rsa = cert.GetRSAPublicKey()) {
					check("FACe: firma RSA-SHA512 verificable con el certificado del mensaje",
						rsa.VerifyData(signedInfo, signature, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1)
						&& env.SelectSingleNode("//wsse:BinarySecurityToken", ns)?.InnerText == Convert.ToBase64String(cert.RawData));
				}
			}

			// Persistencia
			{
				string dir = Path.Combine(Path.GetTempPath(), "FacturaeZen-selftest-" + Guid.NewGuid().ToString("N"));
				try {
					// Instalación nueva
					Store st = new Store(dir);
					// A fresh store exposes empty strings rather than nulls for the emisor fields.
					check("Instalación nueva: sin emisor", !st.EmisorReady && st.Emisor.Seller.CorporateName == "" && st.Emisor.Bank.Iban == "");
					check("Instalación nueva: sin clientes ni facturas", st.Clients.Count == 0 && st.Invoices.Count == 0);
					// With no invoices stored there is nothing to continue from, so the proposed
					// number is empty.
					check("Instalación nueva: ningún número propuesto", st.ProposedNumber(new DateTime(2026, 10, 14)) == "");

					Party ent = new Party {
						Nif = "P9999999G",
						CorporateName = "AYUNTAMIENTO DE VILLAEJEMPLO",
						Address = new Address { Street = "PLAZA MAYOR 1", PostCode = "28046", Town = "MADRID", Province = "MADRID" },
						Centres = {
							new Centre { Role = "02", Code = "L01999991", Name = "AYUNTAMIENTO DE VILLAEJEMPLO" },
							new Centre { Role = "03", Code = "GE0000163", Name = "U.T. CONTRATACION", Address = new Address { Street = "CALLE DEL CENTRO 7", PostCode = "28046", Town = "MADRID", Province = "MADRID" } },
							new Centre { Role = "01", Code = "GE0000164", Name = "AYUNTAMIENTO DE VILLAEJEMPLO" }
						}
					};
					st.SaveEmisor(TestEmisor());
					st.SaveClient(ent);
					st.SaveClient(new Party { Nif = "B12345674", CorporateName = "Otra S.L." });
					// Saving again with the same NIF must replace the earlier client rather than
					// add a second one.
					ent.CorporateName = "AYTO. VILLAEJEMPLO (nombre cambiado)";
					st.SaveClient(ent);
					st.AddInvoice(new IssuedInvoice { FullNumber = "FAC-2026-90", Series = "FAC-2026-", Number = "90", Date = "2026-10-14", BuyerNif = "P9999999G", Total = 15183.70m });

					// A second Store on the same folder proves that everything above was written
					// to disk and not just kept in memory.
					Store st2 = new Store(dir);
					// Single throws if the NIF appears twice or not at all. That would end the run
					// with an exception instead of printing a FALLO line.
					Party saved = st2.Clients.Single(c => c.Nif == "P9999999G");
					check("Emisor guardado", st2.EmisorReady && st2.Emisor.Seller.CorporateName == "Ejemplo Software S.L.");
					check("Cliente con el mismo NIF reemplazado (2 clientes)", st2.Clients.Count == 2 && saved.CorporateName == "AYTO. VILLAEJEMPLO (nombre cambiado)");
					check("Clientes ordenados por nombre", st2.Clients[0].CorporateName.StartsWith("AYTO"));
					check("Centros DIR3 conservados", saved.Centres.Count == 3 && saved.Centres[1].Address?.Street == "CALLE DEL CENTRO 7" && saved.Centres[0].Address == null);
					check("Factura registrada, importe exacto", st2.Invoices.Single().Total == 15183.70m);
					// From FAC-2026-90 the next number is 91. A 2027 date rewrites the year inside
					// the series and restarts the counter at 1.
					check("Siguiente número 91", st2.ProposedNumber(new DateTime(2026, 11, 2)) == "FAC-2026-91");
					check("Nuevo año: vuelve a 1", st2.ProposedNumber(new DateTime(2027, 1, 4)) == "FAC-2027-1");
					st2.AddInvoice(new IssuedInvoice { FullNumber = "FAC-2027-1", Series = "FAC-2027-", Number = "1", Date = "2027-01-04" });
					// Each year continues from its own last number. Adding FAC-2027-1 does not
					// change what 2026 proposes.
					check("2027 sigue con 2, 2026 con 91", st2.ProposedNumber(new DateTime(2027, 2, 1)) == "FAC-2027-2" && st2.ProposedNumber(new DateTime(2026, 12, 30)) == "FAC-2026-91");
					// The check passes a lowercase number, so the lookup must ignore case.
					check("Número ya usado detectado", st2.NumberUsed("fac-2026-90") && !st2.NumberUsed("FAC-2026-91"));

					st2.Invoices[0].File = @"C:\facturas\FAC-2026-90.xsig";
					// The path differs from the stored one only in letter case, so matching must
					// ignore case. A later send to the test environment must not overwrite a
					// registry entry from the production environment.
					st2.MarkSent(@"c:\FACTURAS\FAC-2026-90.xsig", new FaceReceipt { Registry = "REGE1", Date = new DateTime(2026, 10, 14, 12, 30, 0) }, "real");
					st2.MarkSent(@"C:\facturas\FAC-2026-90.xsig", new FaceReceipt { Registry = "PRUEBA2" }, "pruebas");
					// Reopening the store shows that the receipt was saved, with the date stored
					// as dd/MM/yyyy HH:mm.
					IssuedInvoice after = new Store(dir).Invoices[0];
					check("FACe: registro guardado; un envío de pruebas no lo sustituye",
						after.FaceRegistry == "REGE1" && after.FaceEnvironment == "real" && after.FaceDate == "14/10/2026 12:30");

					check("Emisor separado de clientes", !File.ReadAllText(Path.Combine(dir, "clientes.json")).Contains("Ejemplo Software"));
					// clientes.json has been rewritten several times by now, so the earlier
					// version must remain as a .bak file.
					check("Copia .bak al reescribir", File.Exists(Path.Combine(dir, "clientes.json" + ".bak")));

					// Archivo ilegible: se conserva como copia, no se sobrescribe
					File.WriteAllText(Path.Combine(dir, "clientes.json"), "{ esto no es json");
					// The corrupt file produces one problem and an empty client list. It is also
					// moved aside under a ".ilegible-" name, so the next save cannot overwrite
					// what it contained.
					Store broken = new Store(dir);
					check("Archivo ilegible apartado, no sobrescrito", broken.Problems.Count == 1 && broken.Clients.Count == 0
						&& Directory.GetFiles(dir, "clientes.json" + ".ilegible-*").Length == 1);
				} finally { Directory.Delete(dir, true); }
			}

			// Número propuesto a partir del último
			check("2026-001 -> 2026-002", next("2026-001", "2026-03-01", "2026-03-02") == "2026-002");
			// The year inside the number advances, the counter restarts at 1, and it keeps the
			// original three-digit width.
			check("2026-009 -> 2027-001 (nuevo año, ceros conservados)", next("2026-009", "2026-12-30", "2027-01-02") == "2027-001");
			// With no year in the number, the counter just continues, even across a new year.
			check("F-25 -> F-26, también en otro año", next("F-25", "2026-05-01", "2027-01-02") == "F-26");
			check("125 -> 126", next("125", "2026-05-01", "2026-05-02") == "126");
			// Leading zeros set the width, so 0099 becomes 0100.
			check("0099 -> 0100", next("0099", "2026-05-01", "2026-05-02") == "0100");
			// The year is found in the middle of the series, so the counter after it restarts at
			// 1.
			check("Año dentro de la serie: A2026B7 -> A2027B1", next("A2026B7", "2026-05-01", "2027-01-02") == "A2027B1");

			// Migración desde FacturaeRapida 1.0
			{
				string legacy = Path.Combine(Path.GetTempPath(), "FacturaeZen-selftest-" + Guid.NewGuid().ToString("N"));
				try {
					string oldDir = Path.Combine(legacy, "FacturaeRapida");
					string outDir = Path.Combine(legacy, "Facturas");
					Directory.CreateDirectory(oldDir);
					Directory.CreateDirectory(outDir);

					// Una factura emitida con 1.0
					string old90 = Path.Combine(outDir, "FAC-2026-90.xsig");
					// Writes an unsigned Facturae XML to a file with a .xsig extension, which is
					// enough for the migration and import code to read.
					WriteInvoice(old90, "FAC-2026-", "90", new DateTime(2026, 10, 14), TestBuyer("P9999999G", "AYUNTAMIENTO DE VILLAEJEMPLO"));
					File.WriteAllText(Path.Combine(oldDir, "ajustes.json"), "{ \"NextNumber\": 91, \"NextNumberYear\": 2026, \"OutputFolder\": \"\", \"CertificateThumbprint\": \"ABC\" }");
					File.WriteAllText(Path.Combine(oldDir, "clientes.json"), Json.Serialize(new List<Party> { TestBuyer("P9999999G", "AYUNTAMIENTO DE VILLAEJEMPLO") }));
					File.WriteAllText(Path.Combine(oldDir, "facturas.json"), Json.Serialize(new List<IssuedInvoice> {
						new IssuedInvoice { FullNumber = "FAC-2026-90", Series = "FAC-2026-", Number = "90", Date = "2026-10-14", File = old90 }
					}));

					string newDir = Path.Combine(legacy, "FacturaeZen");
					// The first copy succeeds. The second call must return false, so migration
					// does not run again over existing data.
					check("Datos de 1.0 copiados", Store.CopyOldData(oldDir, newDir) && !Store.CopyOldData(oldDir, newDir));
					Store st = new Store(newDir);
					// Passing the old invoice folder lets migration adopt it as the output folder
					// and take the emisor from the latest invoice there.
					st.AfterMigration(outDir);
					check("Migración: ajustes antiguos leídos (certificado)", st.Problems.Count == 0 && st.Settings.CertificateThumbprint == "ABC");
					check("Migración: sigue usando la carpeta de facturas de 1.0", st.Settings.OutputFolder == outDir);
					// BranchCode "0418" comes from the IBAN's branch digits in ES91 2100 0418. The
					// emisor must also be saved as emisor.json in the new folder only.
					check("Migración: emisor tomado de la última factura", st.EmisorReady && st.Emisor.Seller.Nif == "B12345674" && st.Emisor.Bank.BranchCode == "0418" && File.Exists(Path.Combine(newDir, "emisor.json")));
					check("Migración: numeración continúa", st.ProposedNumber(new DateTime(2026, 10, 20)) == "FAC-2026-91");
					check("Migración: carpeta antigua intacta", !File.Exists(Path.Combine(oldDir, "emisor.json")));

					// Importación de clientes desde XSIG sueltos
					string more = Path.Combine(outDir, "FAC-2026-80.xsig");
					WriteInvoice(more, "FAC-2026-", "80", new DateTime(2026, 6, 1), TestBuyer("P9999999G", "AYTO nombre antiguo"));
					WriteInvoice(Path.Combine(outDir, "FAC-2026-85.xsig"), "FAC-2026-", "85", new DateTime(2026, 8, 1), TestBuyer("P9999997A", "AYUNTAMIENTO DE OTROPUEBLO"));
					// The NIF "900000000" must be counted as skipped. The non-XML file below must
					// be counted as unreadable rather than stopping the import.
					WriteInvoice(Path.Combine(outDir, "FAC-2025-44.xsig"), "FAC-2025-", "44", new DateTime(2025, 3, 1), TestBuyer("900000000", "NIF erróneo"));
					File.WriteAllText(Path.Combine(outDir, "roto.xsig"), "esto no es xml");

					Store input = new Store(Path.Combine(legacy, "nueva"));
					// All five .xsig files are passed in. Two valid NIFs give two clients, one
					// file is skipped and one is unreadable.
					ClientImport.Result result = ClientImport.Import(Directory.GetFiles(outDir, "*.xsig"), input, false);
					check("Importación: 2 clientes añadidos, 1 NIF no válido, 1 archivo ilegible",
						result.Added.Count == 2 && result.Skipped.Count == 1 && result.Unreadable.Count == 1 && input.Clients.Count == 2);
					check("Importación: gana la factura más reciente", input.Clients.Single(c => c.Nif == "P9999999G").CorporateName == "AYUNTAMIENTO DE VILLAEJEMPLO");
					// Every client must keep the three centres that TestBuyer attaches.
					check("Importación: centros DIR3 importados", input.Clients.All(c => c.Centres.Count == 3));
					// The emisor from the newest invoice is returned for the caller to offer, but
					// it is not stored.
					check("Importación: emisor de la factura más reciente ofrecido, no guardado", result.LatestEmisor?.Seller.Nif == "B12345674" && !input.EmisorReady);
					// Only clients are imported. With no invoices stored, no number can be
					// proposed.
					check("Importación: las facturas no se importan", input.Invoices.Count == 0 && input.ProposedNumber(DateTime.Today) == "");

					ClientImport.Result repeat = ClientImport.Import(Directory.GetFiles(outDir, "*.xsig"), input, false);
					// Running the same import again adds nothing and reports both clients as
					// already existing.
					check("Importación repetida: nada nuevo, nada cambiado", repeat.Added.Count == 0 && repeat.Existing.Count == 2);
					check("Informe en español", MainForm.ImportReport(result).StartsWith("Se han añadido 2 clientes:"));
				} finally { Directory.Delete(legacy, true); }
			}

			// The summary line and the exit code both depend only on the shared failure counter.
			output.WriteLine(failed == 0 ? "Todo correcto" : failed + " fallos");
			return failed == 0 ? 0 : 1;
		}

		// ------------------------------------------------------------------------
		// Datos de prueba
		// ------------------------------------------------------------------------

		internal static EmisorData TestEmisor() {
			// Returns new objects on every call, so callers can change the result without
			// affecting other tests. The IBAN and BIC are values that pass the validation checks
			// above.
			return new EmisorData {
				Seller = new Party {
					Nif = "B12345674",
					CorporateName = "Ejemplo Software S.L.",
					Address = new Address { Street = "Calle Mayor 1", PostCode = "28013", Town = "Madrid", Province = "Madrid" },
					Contact = new Contact { Email = "facturas@ejemplo.es" }
				},
				Bank = new BankAccount {
					Iban = "ES91 2100 0418 4502 0005 1332",
					Bic = "CAIXESBBXXX",
					Address = new Address { Street = "Gran Vía 10", PostCode = "28013", Town = "Madrid", Province = "Madrid" }
				}
			};
		}

		/// <summary>
		/// Each field has a position, a width and text. Fields on the same invoice line share a Y
		/// value: 629.4 for the first line and 617.2 for the second.
		/// </summary>
		private static List<PdfField> FakeTicketBai() {
			return new List<PdfField> {
				// Número y fechas en la franja superior
				new PdfField(409.7, 816.2, 147, "FAC-2026- 7"),
				new PdfField(409.7, 804.8, 56, "30/04/2026"),
				new PdfField(409.7, 793.1, 56, "24/04/2026"),
				new PdfField(409.7, 781.5, 173, "Osoa / Completa"),
				new PdfField(409.7, 770.1, 173, "Servicios abril"),
				// Emisor: persona física (NIE) con correo electrónico
				new PdfField(31.0, 738.5, 55, "X1234567L"), new PdfField(87.5, 738.4, 199, "SMITH JOHN PAUL"),
				new PdfField(31.0, 723.4, 255, "CALLE MAYOR 1"), new PdfField(31.0, 707.9, 255, "20018 DONOSTIA-SAN SEBASTIAN GIPUZKOA"),
				new PdfField(31.0, 695.0, 255, "john@ejemplo.es"),
				// Receptor
				new PdfField(310.7, 734.0, 254, "B12345674"), new PdfField(310.7, 722.5, 254, "EJEMPLO SOFTWARE S.L."),
				new PdfField(310.7, 710.4, 254, "CALLE DEL CENTRO 7"), new PdfField(310.7, 697.9, 254, "28013 MADRID MADRID"),
				// Líneas: cantidad 1, precio positivo; segunda línea negativa
				new PdfField(25.6, 629.4, 209, "Servicio"), new PdfField(236.8, 629.4, 53, "1,00"),
				new PdfField(292.3, 629.4, 66, "9.437,55"), new PdfField(390.6, 629.4, 66, "9.437,55"),
				new PdfField(458.4, 629.4, 21, "21"), new PdfField(504.1, 629.4, 68, "11.419,4355 €"), new PdfField(458.4, 618.2, 21, "21"),
				new PdfField(25.6, 617.2, 209, "Gastos fijos"), new PdfField(236.8, 617.2, 53, "1,00"),
				new PdfField(292.3, 617.2, 66, "-3.000,00"), new PdfField(390.6, 617.2, 66, "-3.000,00"), new PdfField(504.1, 617.2, 68, "-3.630,00 €"),
				// Totales
				new PdfField(231.3, 222.1, 202, "Zerga oinarria / Base imponible:"), new PdfField(436.2, 221.0, 84, "6.437,55 €"),
				new PdfField(74.8, 211.8, 135, "TBAI-X1234567L-300426-PRUEBA-000"),
				new PdfField(211.3, 209.1, 222, "BEZ Kuota / Cuota IVA:"), new PdfField(436.2, 208.0, 84, "1.351,89 €"),
				new PdfField(211.3, 195.3, 222, "Zenbateko osoa / Importe total:"), new PdfField(436.2, 194.4, 84, "7.789,44 €")
			};
		}

		/// <summary>
		/// Gives every buyer the same three DIR3 centres with roles 01, 02 and 03. Callers choose
		/// only the NIF and the name.
		/// </summary>
		private static Party TestBuyer(string nif, string name) {
			return new Party {
				Nif = nif,
				CorporateName = name,
				Address = new Address { Street = "Calle Uno 1", PostCode = "28046", Town = "MADRID", Province = "MADRID" },
				Centres = {
					new Centre { Role = "02", Code = "L01999991", Name = "ORGANO GESTOR" },
					new Centre { Role = "03", Code = "GE0000163", Name = "UNIDAD TRAMITADORA" },
					new Centre { Role = "01", Code = "GE0000164", Name = "OFICINA CONTABLE" }
				}
			};
		}

		/// <summary>
		/// Writes a single 100-euro line from the test emisor to the buyer, with no operation date,
		/// and saves the XML to the given path.
		/// </summary>
		private static void WriteInvoice(string path, string series, string number, DateTime date, Party buyer) {
			EmisorData emisor = TestEmisor();
			Invoice invoice = new Invoice {
				Series = series, Number = number, IssueDate = date, Seller = emisor.Seller, Bank = emisor.Bank, Buyer = buyer,
				Lines = { new InvoiceLine { Description = "Servicio", Quantity = 1m, UnitPrice = 100m } }
			};
			FacturaeWriter.Build(invoice).Save(path);
		}
	}
}
