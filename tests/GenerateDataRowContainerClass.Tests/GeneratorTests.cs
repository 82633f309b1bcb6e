/*
 * Tests the generator end to end. A test starts the stub server under stubs/SqlServer on a free
 * port, creates tables through SqlClient, generates row classes, compiles them in memory, fills
 * them from a DataRow, and reloads the settings into the form. Other tests cover an unreachable
 * server and settings saved and then loaded through the current directory.
 */
using System;
using System.CodeDom.Compiler;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Westwind.Tools;
using Xunit;

namespace GenerateDataRowContainerClass.Tests
{
	/// <summary>
	/// The tests change the current directory, so they stay in one class and run one at a time.
	/// </summary>
	public class GeneratorTests
	{
		class GeneratorForm : DataRowCodeGeneratorForm
		{
			/// <summary>
			/// Gives the test public access to the form's Config, so it can check the LastFiles
			/// list.
			/// </summary>
			public FormSettings Settings { get { return Config; } }
		}

		static string NewFolder()
		{
			// The "N" format gives 32 hex digits without hyphens, so each call makes a new folder
			// that is empty.
			string lcFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(lcFolder);
			return lcFolder;
		}

		[Fact]
		public void GenerateWritesTypedRowClassesWhoseSettingsReloadIntoTheForm()
		{
			// *** Start the SQL Server stand-in that the build put beside this project
			string lcFolder = NewFolder();
			// Parent of the output folder is the build configuration folder. Its name is reused so
			// the stub is taken from the same configuration, and four more Parent steps reach the
			// folder that holds stubs.
			DirectoryInfo loBin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent;
			string lcStub = Path.Combine(loBin.Parent.Parent.Parent.Parent.FullName, "stubs", "SqlServer", "bin", loBin.Name, "net10.0", "SqlServer.dll");
			// Port 0 lets the OS pick a free port. The SQLite file lives in the test's own folder,
			// so every run starts with no tables.
			ProcessStartInfo loStart = new ProcessStartInfo("dotnet", "\"" + lcStub + "\" \"" + Path.Combine(lcFolder, "webstore.db") + "\" 0");
			loStart.UseShellExecute = false;
			loStart.RedirectStandardOutput = true;
			Process loServer = Process.Start(loStart);
			try
			{
				string lcPort = loServer.StandardOutput.ReadLine().Split(',')[1];
				string lcConnection = "server=127.0.0.1," + lcPort + ";database=WebStore;user id=sa;password=x";
				using (SqlConnection loConn = new SqlConnection(lcConnection))
				{
					loConn.Open();
					// The stub hands the declared types to SQLite. It maps them back by substring,
					// so decimal(10,2) and money come out as decimal(38,4), bit as bit, and
					// datetime as datetime.
					foreach (string lcSql in new[] {
						"create table wsCustomers (Id int, Name nvarchar(40), Entered datetime, Balance decimal(10,2), Active bit, [Unit Price] money)",
						"create table wsOrders (OrderId int, CustId int, Amount money)",
						"create table Log (Message text)",
						"insert into wsCustomers values (7, 'Zoë', '2024-05-06 07:08:09', 12.5, 1, 2.5)" })
						new SqlCommand(lcSql, loConn).ExecuteNonQuery();
				}

				DataRowContainerGenerator loGen = new DataRowContainerGenerator();
				loGen.ConnectionString = lcConnection;
				// The tables are named in lower case, so the prefix is expected to match without
				// regard to case. Log has no prefix and must produce no class.
				loGen.TablePrefix = "WS";
				loGen.Namespace = "WebStore.Rows";
				loGen.OutputFile = Path.Combine(lcFolder, "Zeilen-ä.cs");
				string lcCode = loGen.Generate();
				Assert.True(lcCode != null, loGen.ErrorMessage);
				Assert.Contains("public abstract class wwDataRowContainer", lcCode);
				Assert.Contains("public Decimal Balance", lcCode);
				Assert.DoesNotContain("logRow", lcCode);
				Assert.Equal(lcCode, File.ReadAllText(loGen.OutputFile));

				// *** The generated source compiles, and its row classes read a DataRow both ways
				CompilerParameters loParms = new CompilerParameters(new[] { "System.dll", "System.Data.dll", "System.Xml.dll" });
				loParms.GenerateInMemory = true;
				CompilerResults loResults = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(loParms, lcCode);
				Assert.Empty(loResults.Errors);
				// Class names come out lower-cased, as table name plus Row.
				Assert.NotNull(loResults.CompiledAssembly.GetType("WebStore.Rows.wsordersRow"));

				Westwind.DataAccess.SqlAccess loSql = new Westwind.DataAccess.SqlAccess();
				loSql.ConnectionString = lcConnection;
				Assert.Equal(1, loSql.Execute("select * from wsCustomers", "Customers"));
				DataRow loRow = loSql.DataSet.Tables["Customers"].Rows[0];
				Type loType = loResults.CompiledAssembly.GetType("WebStore.Rows.wscustomersRow");
				// First way: the constructor that takes the DataRow.
				object loCustomer = Activator.CreateInstance(loType, loRow);
				Assert.Equal("Zoë", loType.GetProperty("Name").GetValue(loCustomer));
				Assert.Equal(12.5m, loType.GetProperty("Balance").GetValue(loCustomer));
				Assert.Equal(2.5m, loType.GetProperty("Unitprice").GetValue(loCustomer));

				// Second way: the parameterless constructor, then UseColumns set to true, then
				// SetDataRow.
				loCustomer = Activator.CreateInstance(loType);
				loType.GetField("UseColumns").SetValue(loCustomer, true);
				loType.GetMethod("SetDataRow").Invoke(loCustomer, new object[] { loRow });
				// SQLite keeps the date as text, and the stub parses it. For example, 07:08:09 is
				// 25,689,000 ms, which times 0.3 gives 7,706,700 three-hundredths of a second.
				Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), loType.GetProperty("Entered").GetValue(loCustomer));
				Assert.Equal(true, loType.GetProperty("Active").GetValue(loCustomer));
				Assert.Equal(2.5m, loType.GetProperty("Unitprice").GetValue(loCustomer));

				// *** File > Load Source File reads the settings back from the end of the file
				using (GeneratorForm loForm = new GeneratorForm())
				{
					DataRowContainerGenerator loLoaded = loForm.OpenConfiguration(loGen.OutputFile);
					// The prefix is expected to come back lower-cased as "ws", not as the "WS"
					// that was set.
					Assert.Equal(new[] { lcConnection, "ws", "WebStore.Rows", loGen.OutputFile },
						new[] { loLoaded.ConnectionString, loLoaded.TablePrefix, loLoaded.Namespace, loLoaded.OutputFile });
					Assert.Equal(loGen.OutputFile.ToLower(), loForm.Settings.LastFiles[0]);

					// *** A file with a broken settings block is refused, and Generate keeps to the settings shown
					string lcBroken = Path.Combine(lcFolder, "Broken.cs");
					File.WriteAllText(lcBroken, "<!-- Start DataRowContainersConfiguration -->\r\n<broken>\r\n<!-- End DataRowContainersConfiguration -->");
					// This WinForms timer still ticks while a modal window runs its message loop.
					// It closes the first open form other than loForm, so a dialog raised by the
					// refusal or by Generate cannot block the test.
					Timer loCloser = new Timer();
					loCloser.Interval = 200;
					loCloser.Tick += delegate
					{
						foreach (Form loBox in Application.OpenForms)
							if (loBox != loForm) { loBox.Close(); break; }
					};
					loCloser.Start();
					loForm.Show();
					Assert.Null(loForm.OpenConfiguration(lcBroken));
					((Button) loForm.Controls["btnGenerate"]).PerformClick();
					loCloser.Stop();
					Assert.Contains("namespace WebStore.Rows", loForm.Controls["txtGenerated"].Text);
				}
			}
			finally
			{
				// The stub loops for ever, so the test must kill it.
				loServer.Kill();
			}
		}

		[Fact]
		public void GenerateReportsAServerThatDoesNotAnswer()
		{
			// Binding to port 0 and then stopping leaves a port that nothing listens on. The
			// two-second connect timeout keeps the failure short.
			TcpListener loListener = new TcpListener(IPAddress.Loopback, 0);
			loListener.Start();
			int lnPort = ((IPEndPoint) loListener.LocalEndpoint).Port;
			loListener.Stop();

			DataRowContainerGenerator loGen = new DataRowContainerGenerator();
			loGen.ConnectionString = "server=127.0.0.1," + lnPort + ";user id=sa;password=x;connect timeout=2";
			Assert.Null(loGen.Generate());
			Assert.NotEqual("", loGen.ErrorMessage);
		}

		[Fact]
		public void SettingsSavedOnCloseComeBackAtTheNextStart()
		{
			string lcStartFolder = Environment.CurrentDirectory;
			// Save and Load get no path here. A fresh current folder keeps settings from other
			// runs out of the comparison, and the finally block restores the folder for the other
			// tests.
			Environment.CurrentDirectory = NewFolder();
			try
			{
				DataRowContainerGenerator loGen = new DataRowContainerGenerator();
				loGen.ConnectionString = "server=(local);database=Läden;user id=sa;password=x";
				loGen.OutputFile = "Rows.cs";
				FormSettings loSettings = new FormSettings();
				loSettings.LastFiles.Add("/tmp/rows.cs");
				loSettings.LastFileOpenPath = "/tmp";
				Assert.True(loGen.Save(null));
				Assert.True(loSettings.Save());

				DataRowContainerGenerator loNextGen = new DataRowContainerGenerator();
				FormSettings loNextSettings = new FormSettings();
				// Load takes the generator by ref and may replace it with the instance it read.
				Assert.True(loNextGen.Load(ref loNextGen, null));
				Assert.True(loNextSettings.Load(ref loNextSettings));
				Assert.Equal(loGen.ConnectionString, loNextGen.ConnectionString);
				Assert.Equal("Rows.cs", loNextGen.OutputFile);
				Assert.Equal("/tmp/rows.cs", loNextSettings.LastFiles[0]);
				Assert.Equal("/tmp", loNextSettings.LastFileOpenPath);
			}
			finally
			{
				Environment.CurrentDirectory = lcStartFolder;
			}
		}
	}
}
