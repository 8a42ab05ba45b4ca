using SynoFen.Core;

namespace SynoFen;

// One sign-in in the Account window's list. The button name is keyed by PC on purpose:
// a non-repeating number named every row `SignOutPc_2`, so a UI test couldn't tell the
// thirty-one rows apart, or pick another PC out by id (see MANUAL-TEST-PLAN.md).
public sealed record PcRow(PcSession Pc)
{
    public string Id => Pc.Id;
    public string Name => Pc.Name;
    public string Label => Pc.ThisPc ? Pc.Name + " · this PC" : Pc.Name;
    public string Since => Pc.Since;
    public string LastUsed => Pc.LastUsed ?? "–";
    /// <summary>
    /// True for every PC but this one, so only other sessions are offered a sign-out.
    /// </summary>
    public bool Other => !Pc.ThisPc;
    /// <summary>
    /// Built from the session id, so each row's button name differs from every other PC's.
    /// </summary>
    public string ButtonId => "SignOutPc_" + Pc.Id;
}
