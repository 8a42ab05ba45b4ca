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
