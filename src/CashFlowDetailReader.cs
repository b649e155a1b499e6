using System.Data;
using Microsoft.Data.SqlClient;
using Quantum.Platform.Application;

namespace Quantum.Platform.Server;

/// <summary>
/// Runs the statements of a CashFlowDetailRequest, then the reader's own statement of each kind that the
/// request includes, on the caller's connection and transaction. Each row is read by position into the
/// request's field names, DBNull as null, and kept when the caller's CustomerAccess allows its CariHesapKodu.
/// Returns the rows in the order read, as a list of name-to-value dictionaries.
/// </summary>
internal static class CashFlowDetailReader
{
    private const string Ay = "(Select CASE DATEPART(month, t.Vade) WHEN 1 THEN '01-Ocak' WHEN 2 THEN '02-Subat' WHEN 3 THEN '03-Mart' WHEN 4 THEN '04-Nisan' WHEN 5 THEN '05-Mayis' WHEN 6 THEN '06-Haziran' WHEN 7 THEN '07-Temmuz' WHEN 8 THEN '08-Agustos' WHEN 9 THEN '09-Eylül' WHEN 10 THEN '10-Ekim' WHEN 11 THEN '11-Kasim' WHEN 12 THEN '12-Aralik' ELSE DATENAME(month,t.Vade) End)";

    /// <summary>
    /// Open commitments (Durumu 0) due in the range: Tur 1 to collect, Tur 2 to pay.
    /// </summary>
    private const string Commitments = "SELECT [Tip]=CASE t.Tur WHEN 1 THEN 'Tahsilat Taahhütleri' ELSE 'Ödeme Taahhütleri' END,[Vade]=t.Vade,[Borc]=ISNULL(t.Aciklama,''), [Ay]=" + Ay + ", [Yil]=DATEPART(year,t.Vade), [Odeme]=CASE WHEN t.Tur=2 THEN t.Tutar ELSE 0 END,[Tahsilat]=CASE WHEN t.Tur=1 THEN t.Tutar ELSE 0 END,[Banka]='',[CariHesap]=ISNULL((SELECT Adi FROM Cariler WHERE CariId=t.CariId),''), [ProjeKodu]=ISNULL((SELECT Kodu FROM ProjeKodlari WHERE Id=t.ProjeId),''),[ProjeAciklamasi]=ISNULL((SELECT Adi FROM ProjeKodlari WHERE Id=t.ProjeId),''), [DovizliOdeme]=CASE WHEN t.Tur<>2 THEN 0 WHEN ISNULL(t.DovizTuru,1)<=1 THEN t.Tutar ELSE ISNULL(t.DovizTutar,0) END, [DovizliTahsilat]=CASE WHEN t.Tur<>1 THEN 0 WHEN ISNULL(t.DovizTuru,1)<=1 THEN t.Tutar ELSE ISNULL(t.DovizTutar,0) END, [DovizTuruYazi]=CASE WHEN ISNULL(t.DovizTuru,1)<=1 THEN 'TRY' ELSE ISNULL((SELECT TOP 1 MerkezBankasıKodu FROM Dovizturleri WHERE DovizTuru=t.DovizTuru),'') END, [Aciklama]=t.Aciklama, [CariHesapKodu]=ISNULL((SELECT Kodu FROM Cariler WHERE CariId=t.CariId),'') FROM Taahhutler t WHERE t.Durumu=0 AND t.Tur IN (1,2) AND t.Vade>=@TARIHBAS AND t.Vade<=@TARIHBIT AND t.SirketKodu=@company";

    /// <summary>
    /// Invoices not paid in full and due in the range, for the amount still open; the Tur that ends it
    /// chooses sales (1, to collect) or purchase invoices (2, to pay).
    /// </summary>
    private const string OpenInvoices = "SELECT [Tip]=CASE t.Tur WHEN 1 THEN 'Açık Satış Faturaları' ELSE 'Açık Alış Faturaları' END,[Vade]=t.Vade,[Borc]=t.No, [Ay]=" + Ay + ", [Yil]=DATEPART(year,t.Vade), [Odeme]=CASE WHEN t.Tur=2 THEN t.Tutar-t.OdenenTutar ELSE 0 END,[Tahsilat]=CASE WHEN t.Tur=1 THEN t.Tutar-t.OdenenTutar ELSE 0 END,[Banka]='',[CariHesap]=ISNULL((SELECT Adi FROM Cariler WHERE CariId=t.CariId),''), [ProjeKodu]=ISNULL((SELECT Kodu FROM ProjeKodlari WHERE Id=t.ProjeId),''),[ProjeAciklamasi]=ISNULL((SELECT Adi FROM ProjeKodlari WHERE Id=t.ProjeId),''), [DovizliOdeme]=CASE WHEN t.Tur<>2 THEN 0 WHEN ISNULL(t.DovizTuru,1)<=1 THEN t.Tutar-t.OdenenTutar ELSE ISNULL(t.DovizTutar,0) END, [DovizliTahsilat]=CASE WHEN t.Tur<>1 THEN 0 WHEN ISNULL(t.DovizTuru,1)<=1 THEN t.Tutar-t.OdenenTutar ELSE ISNULL(t.DovizTutar,0) END, [DovizTuruYazi]=CASE WHEN ISNULL(t.DovizTuru,1)<=1 THEN 'TRY' ELSE ISNULL((SELECT TOP 1 MerkezBankasıKodu FROM Dovizturleri WHERE DovizTuru=t.DovizTuru),'') END, [Aciklama]=t.Aciklama, [CariHesapKodu]=ISNULL((SELECT Kodu FROM Cariler WHERE CariId=t.CariId),'') FROM Faturalar t WHERE t.OdenenTutar<t.Tutar AND t.Vade>=@TARIHBAS AND t.Vade<=@TARIHBIT AND t.SirketKodu=@company AND t.Tur=";

    internal static async Task<object> Read(SqlConnection connection, SqlTransaction? tx, int timeout, string company, CashFlowDetailRequest request, CustomerAccess access, CancellationToken ct)
    {
        var statements = request.Statements.ToList();
        if (request.IncludeCommitments) statements.Add(Commitments);
        if (request.IncludeOpenReceivableInvoices) statements.Add(OpenInvoices + "1");
        if (request.IncludeOpenPayableInvoices) statements.Add(OpenInvoices + "2");
        var rows = new List<Dictionary<string, object?>>();
        foreach (var sql in statements)
        {
            using var command = new SqlCommand(sql, connection, tx) { CommandTimeout = timeout };
            command.Parameters.Add("@TARIHBAS", SqlDbType.DateTime).Value = request.From;
            command.Parameters.Add("@TARIHBIT", SqlDbType.DateTime).Value = request.To;
            command.Parameters.AddWithValue("@company", company);
            using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var row = new Dictionary<string, object?>();
                for (var i = 0; i < request.Fields.Count; i++)
                    row[request.Fields[i]] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                if (access.Allows(row["CariHesapKodu"] as string)) rows.Add(row);
            }
        }
        return rows;
    }
}
