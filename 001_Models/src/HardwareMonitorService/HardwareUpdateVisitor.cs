/*
 * Walks the computer tree and calls Update on each hardware node, recursing into sub-hardware, so
 * readings are current before they are copied; sensors and parameters are left alone.
 */
using LibreHardwareMonitor.Hardware;

namespace HardwareMonitorStatusWindow.Service;

internal class HardwareUpdateVisitor : IVisitor
{
	public void VisitComputer(IComputer computer)
	{
		computer.Traverse(this);
	}

	public void VisitHardware(IHardware hardware)
	{
		hardware.Update();
		foreach (var item in hardware.SubHardware)
		{
			item.Accept(this);
		}
	}

	public void VisitSensor(ISensor sensor)
	{
	}

	public void VisitParameter(IParameter parameter)
	{
	}
}
