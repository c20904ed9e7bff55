using System;

namespace FacturaeZen;

/// <summary>FACe's answer to a sent invoice: its registry number and reception time.</summary>
internal sealed class FaceReceipt
{
    public string Registry { get; set; } = "";
    public DateTime? Date { get; set; }
}
