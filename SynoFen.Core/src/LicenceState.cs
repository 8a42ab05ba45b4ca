namespace SynoFen.Core;

/// <summary>
/// What SynoFen knows about one application's licence on this device - enough to show the state and to offer the buttons on the card.
/// </summary>
public sealed record LicenceState(
  string? Chip,
  ChipKind Kind,
  string Sentence,
  Licence? Licence,
  bool CanActivate,
  bool CanTrial,
  bool CanRelease,
  bool CanBuy,
  bool CanEnterKey,
  // The product whose trial "Start the free trial" starts, or null.
  string? TrialProductId = null);
