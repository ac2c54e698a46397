/*
 * Presents each SvgDrawing to UI Automation as a pane whose class name is SvgDrawing.
 */
using System.Windows.Automation.Peers;

namespace Cyvivia.Controls;

public class SvgDrawingAutomationPeer : FrameworkElementAutomationPeer
{
	public SvgDrawingAutomationPeer(SvgDrawing owner)
		: base(owner)
	{
	}

	protected override AutomationControlType GetAutomationControlTypeCore()
	{
		return AutomationControlType.Pane;
	}

	protected override string GetClassNameCore()
	{
		return "SvgDrawing";
	}
}
