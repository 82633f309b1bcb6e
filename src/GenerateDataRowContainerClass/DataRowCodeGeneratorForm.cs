using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;

namespace GenerateDataRowContainerClass
{
	/// <summary>
	/// Main window: a property grid edits the generator settings, Generate writes the source, and
	/// the File menu reloads settings from a generated file or from the recent-files list.
	/// </summary>
	public class DataRowCodeGeneratorForm : System.Windows.Forms.Form
	{		
		private System.Windows.Forms.Button btnGenerate;
		private System.Windows.Forms.TextBox txtGenerated;
		private System.Windows.Forms.PropertyGrid oPropertyGrid;
		private System.Windows.Forms.MainMenu MainMenu;
		private System.Windows.Forms.MenuItem btnLoadSource;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem mbFileMenu;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		protected string ConnectionString = "";
		private Westwind.Tools.DataRowContainerGenerator Gen = null;
		private string ConfigFile = "";
		protected FormSettings Config = new FormSettings();


		public DataRowCodeGeneratorForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			Gen = new Westwind.Tools.DataRowContainerGenerator();
		}

		/// <summary>
		/// Only the first argument is used, as the path of a generated file to reload; the file is
		/// opened in the Load handler, once the form and its menu exist.
		/// </summary>
		public DataRowCodeGeneratorForm(string[] Args)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			Gen = new Westwind.Tools.DataRowContainerGenerator();			
			if (Args.Length == 0)
				return;
			ConfigFile = Args[0];						
		}


		/// <summary>
		/// Opens a configuration file and sets form to reflect the 
		/// settings made within it
		/// </summary>
		/// <param name="FileName"></param>
		/// <returns></returns>
		public Westwind.Tools.DataRowContainerGenerator OpenConfiguration(string FileName) {
			// Every failure path shows a warning and returns null, leaving the previous generator
			// settings on the grid.
			if (!System.IO.File.Exists(FileName))
			{
				MessageBox.Show("File " + FileName + " doesn't exist.","Generator",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				return null;
			}

			// *** Read in the file contents
			string lcFile = "";
			try
			{
				System.IO.StreamReader sr =  new System.IO.StreamReader(FileName,
					System.Text.Encoding.UTF8);
				lcFile = sr.ReadToEnd();
				sr.Close();
			} 
			catch
			{
				MessageBox.Show("File " + FileName + " can't be read from.","Generator",
					  MessageBoxButtons.OK,
					  MessageBoxIcon.Warning);
				return null;
			}


			// *** Extract the C# XML configuration string from the .cs file
			string lcStart = "<!-- Start DataRowContainersConfiguration -->\r\n";
			string lcEnd = "<!-- End DataRowContainersConfiguration -->";			
			// The marker text must match what Generate writes, including the line break after the
			// start marker, or no settings are found.
			string lcXml = Westwind.Tools.wwUtils.ExtractString(lcFile,lcStart,lcEnd);
			
			if (lcXml == null || lcXml == "")
			{
				MessageBox.Show("File " + FileName + " doesn't contain configuration information.","Generator",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				return null;
			}
			
			// *** Turn the string into a Stream
			System.IO.MemoryStream MStream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(lcXml));

			// *** Create the Generator and load the configuration			
			Westwind.Tools.DataRowContainerGenerator loGen = new Westwind.Tools.DataRowContainerGenerator();
			if (!loGen.Load(ref loGen,MStream))
			{
				MessageBox.Show("File " + FileName + " has an invalid configuration format.\r\n" +
					"Please re-generate the file.","Generator",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				return null;
			}
			MStream.Close();
			Gen = loGen;

			// *** Keep a List of last used files
			if (Config.LastFiles.Contains(FileName.ToLower()))
				Config.LastFiles.Remove(FileName.ToLower());
			// Paths are stored lower-cased so that the same file opened with different casing
			// keeps one entry; the most recent goes first and the list is cut back to ten.
			Config.LastFiles.Insert(0,FileName.ToLower());
			while (Config.LastFiles.Count > 10)
				Config.LastFiles.RemoveAt(10);

			// *** Update the display
			oPropertyGrid.SelectedObject = Gen;
			return Gen;
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.btnGenerate = new System.Windows.Forms.Button();
			this.txtGenerated = new System.Windows.Forms.TextBox();
			this.oPropertyGrid = new System.Windows.Forms.PropertyGrid();
			this.MainMenu = new System.Windows.Forms.MainMenu();
			this.mbFileMenu = new System.Windows.Forms.MenuItem();
			this.btnLoadSource = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			this.btnGenerate.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
			this.btnGenerate.Location = new System.Drawing.Point(584, 168);
			this.btnGenerate.Name = "btnGenerate";
			this.btnGenerate.TabIndex = 2;
			this.btnGenerate.Text = "Generate";
			this.btnGenerate.Click += new System.EventHandler(this.btnGenerate_Click);
			this.txtGenerated.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.txtGenerated.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.txtGenerated.Location = new System.Drawing.Point(1, 208);
			this.txtGenerated.Multiline = true;
			this.txtGenerated.Name = "txtGenerated";
			this.txtGenerated.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtGenerated.Size = new System.Drawing.Size(671, 352);
			this.txtGenerated.TabIndex = 3;
			this.txtGenerated.Text = "";		
			this.oPropertyGrid.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.oPropertyGrid.CommandsVisibleIfAvailable = true;
			this.oPropertyGrid.LargeButtons = false;
			this.oPropertyGrid.LineColor = System.Drawing.SystemColors.ScrollBar;
			this.oPropertyGrid.Location = new System.Drawing.Point(0, 0);
			this.oPropertyGrid.Name = "oPropertyGrid";
			this.oPropertyGrid.Size = new System.Drawing.Size(672, 208);
			this.oPropertyGrid.TabIndex = 4;
			this.oPropertyGrid.Text = "PropertyGrid";
			this.oPropertyGrid.ViewBackColor = System.Drawing.SystemColors.Window;
			this.oPropertyGrid.ViewForeColor = System.Drawing.SystemColors.WindowText;
			this.MainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.mbFileMenu});
			
			this.mbFileMenu.Index = 0;
			this.mbFileMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.btnLoadSource,
																					   this.menuItem3});
			this.mbFileMenu.Text = "File";
			this.btnLoadSource.Index = 0;
			this.btnLoadSource.Text = "Load Source File";
			this.btnLoadSource.Click += new System.EventHandler(this.btnLoadSource_Click);
			this.menuItem3.Index = 1;
			this.menuItem3.Text = "-";
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.ClientSize = new System.Drawing.Size(672, 557);
			this.Controls.Add(this.btnGenerate);
			this.Controls.Add(this.oPropertyGrid);
			this.Controls.Add(this.txtGenerated);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.Menu = MainMenu;
			this.Name = "DataRowCodeGeneratorForm";
			this.Text = "DataRowContainer Class Generator";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.DataRowCodeGeneratorForm_Closing);
			this.Load += new System.EventHandler(this.DataRowCodeGeneratorForm_Load);
			this.ResumeLayout(false);
		}
		#endregion
 

		/// <summary>
		/// With a file argument, a failed open falls back to defaults. Without one, the last
		/// session's settings are loaded, and empty connection or output values get sample
		/// defaults.
		/// </summary>
		private void DataRowCodeGeneratorForm_Load(object sender, System.EventArgs e)
		{
			this.Config.Load(ref this.Config);

			// *** If a config file is submitted try to open it
			if (ConfigFile != "")
			{
				Gen = OpenConfiguration(ConfigFile);
				if (Gen == null)
					Gen = new Westwind.Tools.DataRowContainerGenerator();
			}
			else
			{
				Gen.Load(ref Gen,null);

				// *** if this is a new file - commmon defaults
				if (Gen.ConnectionString == "")
				{
					Gen.ConnectionString = "server=(local);database=WebStore;trusted_connection=true;";
				}

				if (Gen.OutputFile == "")
				{
					Gen.OutputFile = "..\\..\\WebStoreBusiness\\DataRowContainers.cs";
				}
			}

			oPropertyGrid.CommandsVisibleIfAvailable = true;
			oPropertyGrid.SelectedObject = Gen;

			// The recent-file items are only added here, so files opened later in the session show
			// up in the menu on the next start.
			if (this.Config.LastFiles.Count > 0)
			{

                foreach (string lcFile in this.Config.LastFiles)
				{
					MenuItem loItem = new MenuItem(lcFile);
					loItem.Click += new System.EventHandler(this.OpenRecentFile);
					this.mbFileMenu.MenuItems.Add(loItem);
				}
			}			
		}
		
		/// <summary>
		/// The menu text is the stored lower-cased path and is passed straight back to
		/// OpenConfiguration.
		/// </summary>
		private void OpenRecentFile(object sender, System.EventArgs e)
		{
			MenuItem loItem = (MenuItem) sender;
			this.OpenConfiguration(loItem.Text);							
		}

		private void btnGenerate_Click(object sender, System.EventArgs e)
		{
			// *** Clear the output
			txtGenerated.Text = "";

			// *** Ask generator to do it's generating magic
			string lcOutput = Gen.Generate();
			if (lcOutput == null)
			{
				MessageBox.Show("Error: " + Gen.ErrorMessage);
				return;
			}

			// *** Show the output
			txtGenerated.Text = lcOutput;


			// *** Keep a list of recently used files
			string lcFile = Gen.OutputFile.ToLower();
			if (Config.LastFiles.Contains(lcFile))
				Config.LastFiles.Remove(lcFile);
			Config.LastFiles.Insert(0,lcFile);
			while (Config.LastFiles.Count > 10)
				Config.LastFiles.RemoveAt(10);
		}

		/// <summary>
		/// Both the generator settings and the form settings are written on close, so the next
		/// start restores them.
		/// </summary>
		private void DataRowCodeGeneratorForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			Gen.Save(null);	
			Config.Save();
		}

		private void btnLoadSource_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog loFile = new OpenFileDialog();
			if (Config.LastFileOpenPath != "")
				loFile.InitialDirectory = Config.LastFileOpenPath;
			else
				loFile.InitialDirectory = "\\";
			loFile.DefaultExt = "cs";
			// The dialog result is not checked; on cancel FileName is empty and OpenConfiguration
			// reports that the file doesn't exist.
			loFile.ShowDialog();
			string lcFilename = loFile.FileName;

			if (OpenConfiguration(lcFilename) != null)
			{
				// *** Save the path back to the configuration object
				System.IO.FileInfo loFileInfo = new System.IO.FileInfo(lcFilename);
				// Only a successful open changes the folder the dialog starts in next time.
				Config.LastFileOpenPath = loFileInfo.DirectoryName;
			}
		}

	}
	

	/// <summary>
	/// Simple settings object which provides
	/// default settings and load/save functionality
	/// as well as a generic mechanism to create
	/// and process settings.
	/// </summary>	
	public class FormSettings
	{
		/// <summary>
		/// Built from the current directory when the object is created, so a different start folder
		/// reads and writes a different settings file.
		/// </summary>
		private string Filename = System.Environment.CurrentDirectory + "\\DataRowGenerator.cfg";    // *** Filename and path - this is overwritten

		public System.Collections.Specialized.StringCollection LastFiles = new System.Collections.Specialized.StringCollection();


		public string LastFileOpenPath = "";
		private bool Error=false;

		public FormSettings() { }

		/// <summary>
		/// Saves the current object to an XML file.
		/// </summary>
		/// <returns></returns>
		public bool Save()		
		{
			System.IO.Stream fsWrite = null;
			System.Xml.XmlTextWriter xtw = null;
			try 
			{
				System.Xml.Serialization.XmlSerializer oXmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(FormSettings));
				// *** Store the file for writing
				if (fsWrite == null)
					fsWrite = new System.IO.FileStream(Filename,System.IO.FileMode.Create);
				// *** Create the XML Writer
				xtw = new System.Xml.XmlTextWriter(fsWrite,new System.Text.UTF8Encoding());
				xtw.Formatting = System.Xml.Formatting.Indented;
				xtw.IndentChar = ' ';
				xtw.Indentation = 3;
				oXmlSerializer.Serialize(xtw,this);										
			} 
			catch { Error = true; }

			finally 			
			{
				if (xtw != null)	//set in the try
					xtw.Close();
			}
			if (Error)
				return false;
				
			return true;
		}

		/// <summary>
		/// Loads an XML formatted UserInterface object from the specified path
		/// </summary>
		public bool Load(ref FormSettings dg)		
		{
			System.IO.Stream fsRead = null;
			// ** return if the file doesn't exist			
			if (! System.IO.File.Exists(Filename))
				return false;
			System.Xml.XmlReader Reader = null;
			System.Xml.Serialization.XmlSerializer Serializer = null;
			try 
			{
				// *** Create the XML serializer off our object type
				Serializer = new System.Xml.Serialization.XmlSerializer(this.GetType());
				// *** Open the file for reading
				fsRead = new System.IO.FileStream(Filename,System.IO.FileMode.Open);
				// *** Create an XML reader from the stream
				System.Xml.XmlTextReader TextReader = new System.Xml.XmlTextReader(fsRead);
				TextReader.XmlResolver = null;
				Reader = TextReader;   
				// *** Read and return the deserialized object
				dg = (FormSettings) Serializer.Deserialize(Reader);
			} 
			catch{}
			finally 
			{
				if (fsRead != null) 
					fsRead.Close();
				if (Reader != null) 
					Reader.Close();
			}
			return true;		
		}
	}	
}
