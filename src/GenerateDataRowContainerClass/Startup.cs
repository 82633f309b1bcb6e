using System;
using System.Windows.Forms;

namespace GenerateDataRowContainerClass
{
	public class Startup
	{
		public Startup()
		{
		}
        	/// <summary>
        	/// Windows Forms dialogs such as OpenFileDialog require a single-threaded apartment.
        	/// </summary>
        	[STAThread]

		static void Main(string[] Args) 
		{
			// *** Allow a config file as commandline parameter
			Application.Run(new DataRowCodeGeneratorForm(Args)	); 
			return;
		}

	}
}
