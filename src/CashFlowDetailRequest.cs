using Quantum.Platform.Application;

namespace Quantum.Platform.Server;

/// <summary>
/// What CashFlowDetailReader runs: the date range, the statements, the field names their columns are read
/// into by position, which of the reader's own kinds to add, and the caller's filter as given.
/// </summary>
internal sealed record CashFlowDetailRequest(
    DateTime From,
    DateTime To,
    IReadOnlyList<string> Statements,
    IReadOnlyList<string> Fields,
    bool IncludeCommitments,
    bool IncludeOpenReceivableInvoices,
    bool IncludeOpenPayableInvoices,
    DailyCashFlowFilter Filter);
