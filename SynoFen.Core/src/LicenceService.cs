namespace SynoFen.Core;

/// <summary>
/// A trial offer the account may start, lasting Days days.
/// </summary>
public sealed record TrialOffer( string ProductId, string ProductName, int Days );

/// <summary>The account's licences, its trial catalogue and the trials already used.</summary>
public sealed record LicenceList( Licence[] Licences, TrialOffer[] Trials, string[] TrialsUsed );
