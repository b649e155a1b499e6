/*
 * Checks the daily cash-flow detail against one database on SqlServerStandIn, which the
 * CashFlowDatabase class fixture builds once and all tests here share. Each read opens its own
 * connection for company A. Two tests go through DailyCashFlowDetailReader with the fixture's
 * range. The theory calls CashFlowDetailReader with no statements of its own, so only its include
 * flags decide the rows.
 */
using System.Net;
using Microsoft.Data.SqlClient;
using Quantum.Platform.Application;
using Stubs.SqlServer;
using Xunit;

namespace Quantum.Platform.Server.Tests;

/// <summary>
/// A database on the SQL Server stand-in: src/schema.sql and rows of company A (one of them due after the
/// range) and one row of company B, created through SqlCommand.
/// </summary>
public sealed class CashFlowDatabase
{
    public CashFlowDatabase()
    {
        // Port 0 takes a free port, and no scripts are given, so the schema arrives through
        // SqlCommand below.
        var port = ((IPEndPoint)SqlServerStandIn.Start(0, []).LocalEndpoint).Port;
        // SqlServerStandIn accepts any login, and Encrypt=false matches its prelogin answer, which
        // offers no encryption.
        this.ConnectionString = $"Server=127.0.0.1,{port};User ID=test;Password=test;Encrypt=false";
        using var c = new SqlConnection(this.ConnectionString);
        c.Open();
        // schema.sql is read relative to the working directory of the test run.
        new SqlCommand(File.ReadAllText("schema.sql"), c).ExecuteNonQuery();
        Insert(c, "Cariler", "CariId, Kodu, Adi", 1, "C1", "Ege Tekstil");
        Insert(c, "Cariler", "CariId, Kodu, Adi", 2, "C2", "Marmara Gıda");
        Insert(c, "Kredi", "Id, No, Aciklama, DovizTuru", 1, "K-7", "Ticari kredi", 1);
        Insert(c, "Cekler", "Tur, Durumu, Vade, Tutar, VerilenCariId, SirketKodu", 2, 0, new DateTime(2026, 1, 15), 1000.0, 1, "A");
        // This cheque is due 2026-03-01, after Range.To, so no row may come from it.
        Insert(c, "Cekler", "Tur, Durumu, Vade, Tutar, VerilenCariId, SirketKodu", 2, 0, new DateTime(2026, 3, 1), 999.0, 1, "A");
        Insert(c, "Senetler", "Tur, Durumu, Vade, Tutar, VerenCariId, SirketKodu", 1, 0, new DateTime(2026, 2, 28), 500.0, 2, "A");
        // This is company B's only row, and it must not appear in company A's results.
        Insert(c, "Senetler", "Tur, Durumu, Vade, Tutar, VerenCariId, SirketKodu", 1, 0, new DateTime(2026, 2, 1), 700.0, 2, "B");
        Insert(c, "DigerOdemeVeAlacaklar", "Grup, Tarih, Aciklama, Odeme, Alacak, SirketKodu", "Kira", new DateTime(2026, 2, 5), "Şubat kirası", 150.0, 0.0, "A");
        // The expected Odeme of 200 is the instalment of 300 less the 100 already paid.
        Insert(c, "KrediOdemePlani", "KrediId, Vade, TaksitTutari, OdenenTutar, SirketKodu", 1, new DateTime(2026, 1, 1), 300.0, 100.0, "A");
        Insert(c, "Taahhutler", "Tur, Durumu, CariId, Vade, Tutar, SirketKodu", 2, 0, 1, new DateTime(2026, 1, 25), 250.0, "A");
        // This is a sales invoice (Tur 1) of customer 2. It is expected as Tahsilat 800 - 300 =
        // 500 with code C2.
        Insert(c, "Faturalar", "No, Tur, CariId, Vade, Tutar, OdenenTutar, SirketKodu", "F-1", 1, 2, new DateTime(2026, 1, 20), 800.0, 300.0, "A");
        // This is a purchase invoice (Tur 2) of customer 1. It is expected as Odeme 400 - 0 = 400
        // with code C1.
        Insert(c, "Faturalar", "No, Tur, CariId, Vade, Tutar, OdenenTutar, SirketKodu", "F-2", 2, 1, new DateTime(2026, 1, 10), 400.0, 0.0, "A");
    }

    internal string ConnectionString { get; }

    /// <summary>
    /// The senet due 2026-02-28 falls on To and is expected, so the end date counts as included.
    /// </summary>
    internal static DailyCashFlowFilter Range { get; } = new() { From = new DateTime(2026, 1, 1), To = new DateTime(2026, 2, 28) };

    private static void Insert(SqlConnection c, string table, string columns, params object[] values)
    {
        // Parameters are named @p0, @p1 and so on by position, while the table and column names go
        // into the text as given.
        using var command = new SqlCommand($"INSERT INTO {table} ({columns}) VALUES ({string.Join(", ", values.Select((_, i) => $"@p{i}"))})", c);
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue($"@p{i}", values[i]);
        command.ExecuteNonQuery();
    }
}

public sealed class DailyCashFlowDetailTests(CashFlowDatabase db) : IClassFixture<CashFlowDatabase>
{
    [Fact]
    public async Task ReadsEachKindDueInTheRangeOfTheCompany()
    {
        var rows = await this.Read(CustomerAccess.All);

        // The expected order follows the order of the statements. The last three rows come from
        // CashFlowDetailReader's commitments, sales invoices and purchase invoices, in that order.
        // Rows without a customer carry an empty code.
        Assert.Equal(
            [
                ("Borç Çekleri", new DateTime(2026, 1, 15), "01-Ocak", 1000.0, 0.0, "C1"),
                ("Müşteri Senetleri", new DateTime(2026, 2, 28), "02-Subat", 0.0, 500.0, "C2"),
                ("Kira", new DateTime(2026, 2, 5), "02-Subat", 150.0, 0.0, ""),
                ("Ödenecek Kredi Taksitleri", new DateTime(2026, 1, 1), "01-Ocak", 200.0, 0.0, ""),
                ("Ödeme Taahhütleri", new DateTime(2026, 1, 25), "01-Ocak", 250.0, 0.0, "C1"),
                ("Açık Satış Faturaları", new DateTime(2026, 1, 20), "01-Ocak", 0.0, 500.0, "C2"),
                ("Açık Alış Faturaları", new DateTime(2026, 1, 10), "01-Ocak", 400.0, 0.0, "C1"),
            ],
            rows.Select(r => ((string)r["Tip"]!, (DateTime)r["Vade"]!, (string)r["Ay"]!, Convert.ToDouble(r["Odeme"]), Convert.ToDouble(r["Tahsilat"]), (string)r["CariHesapKodu"]!)));
    }

    [Fact]
    public async Task RestrictedAccessDropsOtherCustomersAndKeepsRowsOfNoCustomer()
    {
        // Only C1 drops both C2 rows, and Allows keeps the rows with an empty code.
        var rows = await this.Read(CustomerAccess.Only(["C1"]));

        Assert.Equal(
            ["Borç Çekleri", "Kira", "Ödenecek Kredi Taksitleri", "Ödeme Taahhütleri", "Açık Alış Faturaları"],
            rows.Select(r => (string)r["Tip"]!));
    }

    /// <summary>
    /// Each case turns off one flag, so the other two kinds remain in statement order, for example
    /// false,true,true leaves the sales invoice and then the purchase invoice.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, "Açık Satış Faturaları", "Açık Alış Faturaları")]
    [InlineData(true, false, true, "Ödeme Taahhütleri", "Açık Alış Faturaları")]
    [InlineData(true, true, false, "Ödeme Taahhütleri", "Açık Satış Faturaları")]
    public async Task EachIncludeFlagLeftOffLeavesItsKindOut(bool commitments, bool receivable, bool payable, params string[] tips)
    {
        using var c = new SqlConnection(db.ConnectionString);
        await c.OpenAsync();
        // With Statements empty, only the reader's own statements run.
        var request = new CashFlowDetailRequest(CashFlowDatabase.Range.From, CashFlowDatabase.Range.To, [], DailyCashFlowRules.DetailFields, commitments, receivable, payable, CashFlowDatabase.Range);

        var rows = (List<Dictionary<string, object?>>)await CashFlowDetailReader.Read(c, null, 30, "A", request, CustomerAccess.All, CancellationToken.None);

        Assert.Equal(tips, rows.Select(r => (string)r["Tip"]!));
    }

    private async Task<List<Dictionary<string, object?>>> Read(CustomerAccess access)
    {
        using var c = new SqlConnection(db.ConnectionString);
        await c.OpenAsync();
        return (List<Dictionary<string, object?>>)await DailyCashFlowDetailReader.Read(c, null, 30, "A", CashFlowDatabase.Range, access, CancellationToken.None);
    }
}
