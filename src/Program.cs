/*
 * Reads the daily cash-flow detail of one company and date range through DailyCashFlowDetailReader
 * and prints it to the console. It opens its own connection, passes no transaction and a timeout
 * of 30, and exits with code 1 after printing usage when fewer than four arguments are given.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using Quantum.Platform.Application;
using Quantum.Platform.Server;

// Prints the daily cash-flow detail of a company and date range: the field names, then one tab-separated line a row.
if (args.Length < 4)
{
    Console.WriteLine("usage: dotnet run --project src -- \"<connection string>\" <company> <from yyyy-MM-dd> <to yyyy-MM-dd> [customer code ...]");
    return 1;
}

using var connection = new SqlConnection(args[0]);
await connection.OpenAsync();
// The dates must be exactly yyyy-MM-dd, or ParseExact throws a FormatException and nothing is
// printed.
var filter = new DailyCashFlowFilter
{
    From = DateTime.ParseExact(args[2], "yyyy-MM-dd", CultureInfo.InvariantCulture),
    To = DateTime.ParseExact(args[3], "yyyy-MM-dd", CultureInfo.InvariantCulture),
};
// Any arguments after the fourth are customer codes; with none, access is CustomerAccess.All.
var access = args.Length > 4 ? CustomerAccess.Only(args[4..]) : CustomerAccess.All;
var rows = (List<Dictionary<string, object?>>)await DailyCashFlowDetailReader.Read(connection, null, 30, args[1], filter, access, CancellationToken.None);
Console.WriteLine(string.Join('\t', DailyCashFlowRules.DetailFields));
foreach (var row in rows)
    Console.WriteLine(string.Join('\t', row.Values.Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd") : Convert.ToString(v, CultureInfo.InvariantCulture))));
return 0;
