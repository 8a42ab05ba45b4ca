namespace SynoFen.Core;

public enum AppFilter { All, Installed, Updates, NotInstalled }

/// <summary>What the single primary button on a card does — derived from state.</summary>
public enum CardAction { Install, Update, Open, Repair }

public enum ChipKind { None, Success, Accent, Warning, Danger }
