namespace Quantum.Platform.Application;

/// <summary>
/// Fixed rules of the daily cash-flow detail.
/// </summary>
internal static class DailyCashFlowRules
{
    /// <summary>
    /// The field names of a detail row, in the column order of every detail statement.
    /// </summary>
    internal static readonly IReadOnlyList<string> DetailFields =
    [
        "Tip", "Vade", "Borc", "Ay", "Yil", "Odeme", "Tahsilat", "Banka", "CariHesap", "ProjeKodu",
        "ProjeAciklamasi", "DovizliOdeme", "DovizliTahsilat", "DovizTuruYazi", "Aciklama", "CariHesapKodu",
    ];
}
