using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace SynoFen;

/// <summary>
/// The window's card list: an ItemsControl that also speaks UI Automation,
/// so assistive tools can find it.
/// </summary>
public sealed class CardList : ItemsControl
{
    /// <summary>
    /// This gives the list its own automation peer, so it appears in the UI Automation tree.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);
}
