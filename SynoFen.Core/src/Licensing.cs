namespace SynoFen.Core;

/// <summary>
/// What one application's licence is on this device - whether it can be ordered, is being tried, is licensed here, used elsewhere - and what a button may offer.
/// </summary>
public static class Licensing
{
  /// <summary>Which products a list speaks for, when one holder reaches them all.</summary>
  public const string All = "all";

  /// <summary>Whether one licence reaches one application.</summary>
  public static bool Covers(Licence licence, string productId) =>
    licence.ProductId == productId || licence.ProductId == All;

  /// <summary>
  /// What to show and offer for an application - whether it may be tried, bought, activated, and what it carries - given the licence list already known.
  ///
  /// It never asks the server.
  /// </summary>
  public static LicenceState For(CatalogueEntry entry, LicenceList list, bool signedIn)
  {
    var name = entry.Name;
    var product = entry.ProductId;

    if (string.IsNullOrEmpty(product))
      return new LicenceState(null, ChipKind.None, $"{name} needs no licence.", null, false, false, false, false, false);

    if (!signedIn || list is null)
      return new LicenceState(null, ChipKind.None,
        $"Sign in to see the licence of {name} and to activate it on this PC with one click.",
        null, false, false, false, true, false);

    // A licence for "all" counts just as one for the product itself.
    var covering = list.Licences.Where(l => Covers(l, product)).ToArray();
    // Preference order: a licence used here, then an active one with a free PC, then any active
    // one, then whatever covers the product. An expired licence used here therefore wins over an
    // active one used elsewhere.
    var held = covering.FirstOrDefault(l => l.Here)
      ?? covering.FirstOrDefault(l => l.State == "active" && l.PcsUsed < l.PcsAllowed)
      ?? covering.FirstOrDefault(l => l.State == "active")
      ?? covering.FirstOrDefault();

    if (held is null)
    {
      // A trial for this product is offered before a trial that covers every product.
      var offer = list.Trials.FirstOrDefault(t => t.ProductId == product)
        ?? list.Trials.FirstOrDefault(t => t.ProductId == All);
      return offer is null
        ? new LicenceState("Not licensed", ChipKind.None,
            $"No licence for {name} yet. Buy one on the website, or enter a key you received by e-mail.",
            null, false, false, false, true, true)
        : new LicenceState($"Trial available · {offer.Days} days", ChipKind.Accent,
            $"No licence for {name} yet. Start the free {offer.Days}-day trial on this PC, buy a licence, or enter a key you received.",
            null, false, true, false, true, true, offer.ProductId);
    }

    // With PcsUsed 2 and PcsAllowed 3 this reads "2 of 3 PCs"; with PcsAllowed 1 it reads "1 of 1
    // PC".
    var used = $"{held.PcsUsed} of {held.PcsAllowed} PC{(held.PcsAllowed == 1 ? "" : "s")}";

    // Expired or stopped is checked before anything about this PC, so such a licence is shown as
    // locked even when used here.
    if (held.State is "expired" or "stopped")
      return new LicenceState("Locked", ChipKind.Danger,
        $"The licence {held.Key} has {(held.State == "expired" ? "expired" : "been stopped by the owner")}. Buy a new one, or ask the owner.",
        held, false, false, false, true, true);

    if (held.Here)
    {
      // The licence is held here but its licence file is gone: told apart, so the button can write it again.
      var file = LeaseFile.For(entry);
      // Without a licence-file path for the entry, a missing file cannot be detected and the
      // states below apply.
      if (file is not null && !File.Exists(file))
        return new LicenceState(held.Kind == "trial" ? "Trial · " + Days(held.DaysLeft) + " left" : "Licensed · " + used, ChipKind.Warning,
          $"{name} is licensed on this PC, but its licence file is missing. Select Activate on this PC to write it again.",
          held, true, false, held.Kind != "trial", true, true);
    }

    if (held.Here && held.Kind == "trial")
      return new LicenceState("Trial · " + Days(held.DaysLeft) + " left", ChipKind.Warning,
        $"The free trial runs on this PC: {Days(held.DaysLeft)} left. Buy a licence to keep using {name}.",
        held, false, false, false, true, true);

    if (held.Here)
      return new LicenceState("Licensed · " + used, ChipKind.Success,
        $"Licensed on this PC. To use it on another PC, free this one first.",
        held, false, false, true, true, true);

    // A licence that is not active but not expired or stopped, and still has a free PC, also lands
    // here and is offered for activation.
    if (held.PcsUsed < held.PcsAllowed)
      return new LicenceState("Licensed · not on this PC", ChipKind.Accent,
        $"You own {held.Key}: {used} in use. Activate it on this PC with one click.",
        held, true, false, false, true, true);

    return new LicenceState("Licensed · all PCs in use", ChipKind.Warning,
      $"You own {held.Key}, and all {held.PcsAllowed} PCs are in use. Free one of them first (Licences, or the application there).",
      held, false, false, false, true, true);
  }

  /// <summary>
  /// The active licences held here whose licence file is missing for one of the given applications: the same question <see cref="For"/> answers for the one label, asked of every licence the user holds.
  /// </summary>
  public static Licence[] ToRewrite(LicenceList list, IEnumerable<CatalogueEntry> apps) =>
    list.Licences.Where(l => l.Here && l.State == "active" && apps.Any(a =>
    {
      var product = a.ProductId;
      // Entries with no product id need no licence and are never counted.
      return !string.IsNullOrEmpty(product) && Covers(l, product)
        && LeaseFile.For(a) is { } file && !File.Exists(file);
    })).ToArray();

  /// <summary>
  /// A null count reads "0 days".
  /// </summary>
  private static string Days(int? n) => n == 1 ? "1 day" : $"{n.GetValueOrDefault()} days";
}
