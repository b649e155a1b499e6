// A stand-in for SQL Server, not a SQL Server: see SqlServerStandIn.
using Stubs.SqlServer;

if (args.Length < 1)
{
    Console.WriteLine("usage: dotnet run --project stubs/SqlServer -- <port> [script.sql ...]");
    return 1;
}

var listener = SqlServerStandIn.Start(int.Parse(args[0]), args[1..].Select(File.ReadAllText));
Console.WriteLine($"listening on {listener.LocalEndpoint}");
await Task.Delay(Timeout.Infinite);
return 0;
