namespace Quantum.Platform.Application;

/// <summary>
/// The date range of the daily cash-flow detail: movements due from From to To, both included.
/// </summary>
internal sealed class DailyCashFlowFilter
{
    internal DateTime From { get; init; }
    internal DateTime To { get; init; }
}
