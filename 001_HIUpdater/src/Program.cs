/*
 * Starts the Windows Forms application on an STA thread and runs the main form until it closes.
 */
using System;
using System.Windows.Forms;

namespace HIUpdater
{
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainForm());
		}
	}
}
