/*
 * Runs the program's --dir3 search against the FaceStandIn shared by both tests through xUnit's
 * class fixture. The first test checks three things: a query typed without accents finds names
 * with accents, relations under the client's NIF come first, and the closing count line matches.
 * The second checks that a query made only of little words is refused with exit code 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace FacturaeZen.Tests;

public class Dir3SearchTests : IClassFixture<FaceStandIn>
{
    readonly FaceStandIn _face;
    public Dir3SearchTests(FaceStandIn face) => _face = face;

    [Fact]
    public void FindsAccentedNameTypedWithoutAccentsWithTheNifFirst()
    {
        // Points the child program at the shared FaceStandIn's address.
        var env = new Dictionary<string, string> { ["FACTURAEZEN_FACE"] = _face.Base };
        var (code, output) = ProgramRun.Run(ProgramRun.TempFolder(), env, "--dir3", "caceres", "--nif", "P9999991D");
        Assert.Equal(0, code);
        // Result rows are the lines holding " | "; the carriage return is trimmed so EndsWith
        // works whatever the line ending.
        var rows = output.Split('\n').Where(l => l.Contains(" | ")).Select(l => l.TrimEnd('\r')).ToList();
        Assert.Contains(rows, r => r.Contains("Cáceres") && r.EndsWith("P9999991D"));
        // Both groups must be present for the order check to mean anything: OrderByDescending is
        // stable, so it equals rows only when every P9999991D row already precedes all others.
        Assert.Contains(rows, r => r.Contains("Cáceres") && !r.EndsWith("P9999991D"));
        // The client's NIF comes before any other.
        Assert.Equal(rows.OrderByDescending(r => r.EndsWith("P9999991D")), rows);
        // The closing count must equal the number of rows printed, for example "3 relaciones." for
        // three rows.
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
