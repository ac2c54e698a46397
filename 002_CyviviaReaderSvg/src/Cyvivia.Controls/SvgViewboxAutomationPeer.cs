/*
 * Presents each SvgViewbox to UI Automation as a pane whose class name is SvgViewbox.
 */
using System.Windows.Automation.Peers;

namespace Cyvivia.Controls;

public class SvgViewboxAutomationPeer : FrameworkElementAutomationPeer
{
	public SvgViewboxAutomationPeer(SvgViewbox owner)
		: base(owner)
	{
	}

	protected override AutomationControlType GetAutomationControlTypeCore()
	{
		return AutomationControlType.Pane;
	}

	protected override string GetClassNameCore()
	{
		return "SvgViewbox";
	}
}
