namespace Quantum.Platform.Application;

/// <summary>
/// The customer accounts (Cariler.Kodu) that a caller may see: all of them, or a given set of codes.
/// </summary>
internal sealed class CustomerAccess
{
    private readonly HashSet<string>? codes;

    private CustomerAccess(HashSet<string>? codes) => this.codes = codes;

    internal static CustomerAccess All { get; } = new(null);

    internal static CustomerAccess Only(IEnumerable<string> codes) => new([.. codes]);

    /// <summary>
    /// A row is allowed when access is to all, when it belongs to no customer (an empty or null code),
    /// or when its code is in the set.
    /// </summary>
    internal bool Allows(string? code) => this.codes is null || string.IsNullOrEmpty(code) || this.codes.Contains(code);
}
