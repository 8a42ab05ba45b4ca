namespace SynoFen.Core;

internal sealed record Session( string Token, AccountInfo Account );

/// <summary>
/// Leases is optional and defaults to null when only one lease is granted.
/// </summary>
internal sealed record Granted( Licence Licence, Lease Lease, Lease[]? Leases = null );

public sealed class AccountException : Exception
{
    public bool SignedOut { get; }

    /// <summary>
    /// SignedOut defaults to false unless the caller says otherwise.
    /// </summary>
    public AccountException( string message, bool signedOut = false ) : base( message )
    {
        SignedOut = signedOut;
    }
}

/// <summary>The signed-in account as the service tells it.</summary>
public sealed record AccountInfo( string Name, string? Company, string Email );

/// <summary>A PC signed in with the account; ThisPc marks the one asking.</summary>
public sealed record PcSession( string Id, string Name, bool ThisPc, string Since, string? LastUsed );

/// <summary>
/// A licence the account holds. Kind is "trial", "company" or a paid one; State is "active", "expired" or
/// "stopped"; Here tells whether this PC uses it. DaysLeft counts a trial's days, and Until is null for no end.
/// </summary>
public sealed record Licence(
  string Id, string ProductId, string ProductName, string Key, string Kind, string State,
  int PcsUsed, int PcsAllowed, bool Here, int? DaysLeft, string? Until );

/// <summary>A PC that uses a seat of a licence.</summary>
public sealed record LicencePc( string Id, string Name, bool ThisPc, string Since, string LastSeen );
