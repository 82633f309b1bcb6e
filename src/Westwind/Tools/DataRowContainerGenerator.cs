using System;
using System.Data;
using System.IO;
using System.Text;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Westwind.Tools 
{
	/// <summary>
	/// This class generates a set of strongly typed DataRowContainer classes. 
	/// A DataRow Container class is a separate file that has strongly typed
	/// class properties for each known column in the DataRow plus some functions
	/// to map the column back to the DataRow.
	/// 
	/// The container classes can be used as more efficient access mechanisms to
	/// DataRows and also provide you with real strongly typed access. 
	/// </summary>
	public class DataRowContainerGenerator
	{
		/// <summary>
		/// Connection string for your ADO.NET data connectivity.
		/// </summary>
		[Description("The Connection String to your Database.")]
		public string ConnectionString 
		{
			get { return cConnectionString; }
			set { cConnectionString = value; }
		}
		/// <summary>
		/// optional string to filter tables by
		/// </summary>
		[Description("An optional table prefix. If specified only tables that start with this prefix are generated")]
		public string TablePrefix 
		{
			get { return cTablePrefix; }
			set { cTablePrefix = value; }
		}
		/// <summary>
		/// Default Namespace to use in the generated code.
		/// </summary>
		[Description("The namespace of the generated set of DataRowContainer classes")]
		public string Namespace 
		{
			get { return cNamespace; }
			set { cNamespace = value; }
		}
		/// <summary>
		/// The Output File that the sourcecode should be written to.
		/// </summary>
		[Description("The filename of the CSharp Source File to be generated.")]
		public string OutputFile 
		{
			get { return cOutputFile; }
			set { cOutputFile = value; }
		}

		// *** private settings objects
		private string cConnectionString = "";
		private string cTablePrefix = "";
		private string cNamespace = "DataRowContainers";
		private string cOutputFile = "";

		/// <summary>
		/// The filename for the configuration file.
		/// </summary>
		public string FileName = "DataRowGenerator.Config";

		/// <summary>
		/// Last error message encountered.
		/// </summary>		
		[System.Xml.Serialization.XmlIgnore]
		public string ErrorMessage = "";

		/// <summary>
		/// Check this value for an error.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public bool Error=false;

		// *** internal tables collection
		private string[] DatabaseTables;

		
		public DataRowContainerGenerator(){}


		/// <summary>
		/// This method performs the actual generation of your DataRowContainer classes. Simply set up the 
		/// ConnectionString and OutputFile properties and you're all set to go.
		/// </summary>
		/// <returns></returns>
		public string Generate()
		{			
			// A null table list means the query failed; ErrorMessage then holds the database error
			// for the caller.
			DatabaseTables = GetTables();
			if (DatabaseTables == null)
				return null;

			StringBuilder loCode = new StringBuilder();

			// *** Write out the header
			loCode.Append(
				"//\r\n" + 
				"// *** Auto Generated Code by DataRowContainerGenerator\r\n" +
				"// *** Created by Sample Software, http://www.samplesoft.example\r\n" + 
				"// *** \r\n" +
				"// *** Generated on: " + DateTime.Now.ToString() + "\r\n" +
				"//\r\n\r\n" +
				"using System;\r\nusing System.Data;\r\n\r\n" + 
				"namespace " + this.Namespace + " {\r\n"); 

			// *** Create the Base Container Class
			this.GenerateDataRowContainer(loCode);
						
			// *** Walk the table list and create classes for each
			foreach (string lcTable in DatabaseTables) 
			{
				// *** A table whose query fails stops generation with its error
				if (!this.GenerateClass(lcTable,loCode))
					return null;
			}
			
			// *** Closing namespace bracket
			loCode.Append("\r\n}\r\n");

			// *** Store Configuration
			loCode.Append("\r\n#if false   // Generation Configuration Settings - don't remove\r\n" + 
				"<!-- Start DataRowContainersConfiguration -->\r\n");
			MemoryStream MemStream = new MemoryStream();
			this.Save(MemStream);
			// *** Convert from memory stream to string and append it together.
			byte[] lbArray = MemStream.ToArray();
			string lcXml = Encoding.UTF8.GetString(lbArray,0,lbArray.Length);
			MemStream.Close();
			loCode.Append(lcXml +
				"\r\n<!-- End DataRowContainersConfiguration -->\r\n#endif\r\n");

			// *** Write out the file
			string lcOutput = loCode.ToString();
			if (this.OutputFile != "") 
			{
				System.IO.FileStream WriteFile = new System.IO.FileStream(this.OutputFile,System.IO.FileMode.Create,System.IO.FileAccess.Write);
				byte[] Write = System.Text.Encoding.UTF8.GetBytes(lcOutput);
				WriteFile.Write(Write,0,Write.Length);
				WriteFile.Close();
			}

			return loCode.ToString();
			}

		/// <summary>
		/// Returns a string array of the tables in the database based on the
		/// connection string.
		/// </summary>
		/// <returns></returns>
		protected string[] GetTables()
		{			
			Westwind.DataAccess.SqlAccess Sql = new Westwind.DataAccess.SqlAccess();
			Sql.ConnectionString = this.ConnectionString;

			int lnResult = Sql.Execute("Exec sp_help","Tables");
			if (lnResult < 0)
			{
				this.SetError(Sql.ErrorMsg);
				return null;
			}

			StringCollection TableNameCollection = new StringCollection();
			DataView CursorView = new DataView(Sql.DataSet.Tables["Tables"]);
			CursorView.RowFilter = "object_type = 'user table'";
			// The prefix property itself is lower-cased so the comparison ignores case; this also
			// changes the saved setting.
			TablePrefix = TablePrefix.ToLower();
			for (int i = 0; i < CursorView.Count; i++) 
			{
				// *** Check for prefix filter if any
				string lcTable = ((string) CursorView[i]["Name"]).ToLower();
				
				if (lcTable == "dtproperties")
					continue;

				if (TablePrefix != "" && !lcTable.ToLower().StartsWith(TablePrefix))
					continue;

				TableNameCollection.Add(lcTable);				
			}

			string[] lcTables = new string[TableNameCollection.Count];
			
			for (int i = 0; i < TableNameCollection.Count; i++) 
				lcTables[i] = TableNameCollection[i];
			
			return lcTables;
		}


		/// <summary>
		/// Called internally by Generate to create each class.
		/// </summary>
		/// <param name="TableName"></param>
		/// <param name="sb"></param>
		/// <returns></returns>
		protected bool GenerateClass(string TableName,StringBuilder sb) 
		{
			this.SetError("");

			Westwind.DataAccess.SqlAccess Sql = new Westwind.DataAccess.SqlAccess();
			Sql.ConnectionString = this.ConnectionString;
			
			// The where 1=0 query returns no rows but fills the column schema; ']' is doubled so
			// names containing it stay quoted.
			int lnResult = Sql.Execute("select * from [" + TableName.Replace("]","]]") + "] where 1=0",TableName);
			if (lnResult < 0)
			{
				SetError(Sql.ErrorMsg);
				return false;
			}

			// *** Create Column Objects Declaration and Assignment
			StringBuilder ColumnDefinitions = new StringBuilder(10000);
			StringBuilder ColumnCreation = new StringBuilder(10000);
			ColumnCreation.Append(
				"\t\tprotected override void CreateColumns() \r\n\t\t{\r\n");

			// *** Start the Class Declaration
			string lcClassName = TableName.Replace(" ","_") + "Row";
			sb.Append(
				"\r\n\t[Serializable()]\r\n" +
				"\tpublic class " + lcClassName  + " : wwDataRowContainer \r\n\t{\t\t\t\r\n" + 
				"\t\tpublic " + lcClassName + "() : base() {}\r\n" +
				"\t\tpublic " + lcClassName + "(DataRow Row) : base(Row) {}\r\n\r\n");


			DataTable TableCursor = Sql.DataSet.Tables[TableName];
			
			// *** Write each column out
			foreach(DataColumn Column in TableCursor.Columns) 
			{

				string lcDataType = Column.DataType.Name;

				// *** create a more flexible name
				string lcColumnname = Column.ColumnName.ToLower().Replace(" ","");
				// Property names are lower-cased with spaces removed and the first letter
				// capitalized, e.g. "Unit Price" becomes Unitprice; the row lookups use the
				// column's own name.
				if (lcColumnname.Length > 1)
					lcColumnname = lcColumnname.Substring(0,1).ToUpper() + lcColumnname.Substring(1);
				else
					lcColumnname = lcColumnname.ToUpper();

				// *** Create an actual member property 
				// *** Template string
				sb.Append(
"		public " + lcDataType + " " + lcColumnname + @"
		{
			get
			{
				if (this.UseColumns)
					return (" + lcDataType + ") this.DataRow[this." + lcColumnname + "Column];" + @"
				else
					return (" + lcDataType + ") this.DataRow[" + "\"" + Column.ColumnName + "\"];" + @"
			}
			set 
			{
				this.DataRow[" + "\"" + Column.ColumnName + "\"] = value;" + @"
			}
		}

");
				// *** Build a Column definition
				ColumnDefinitions.Append("\t\tDataColumn " + lcColumnname + "Column;\r\n");

				// *** Build a Column assignment
				ColumnCreation.Append(
					"\t\t\t" + lcColumnname + "Column = this.DataRow.Table.Columns[" + "\"" + Column.ColumnName + "\"];\r\n");
			}

			// *** complete column assignment creation
			ColumnCreation.Append(
				"\t\t\tthis.ColumnsCreated = true;\r" + 
				"\n\t\t}\r\n");
			
			// *** apeend the column setup
			sb.Append("\r\n\t\t// *** Column Definitions\r\n" + ColumnDefinitions.ToString());
			sb.Append("\r\n\r\n" + ColumnCreation.ToString());

			sb.Append("\r\n\t}\r\n");


			return true;
		}


		/// <summary>
		/// Saves the current object to an XML file.
		/// </summary>
		/// <returns></returns>
		public bool Save(System.IO.Stream fs)		
		{	
			System.Xml.XmlTextWriter xtw = null;
			try 
			{
				System.Xml.Serialization.XmlSerializer oXmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(DataRowContainerGenerator));
				
				// *** Store the file for writing
				if (fs == null)
					fs = new System.IO.FileStream(this.FileName,System.IO.FileMode.Create);
				
				// *** Create the XML Writer
				xtw = new System.Xml.XmlTextWriter(fs,new System.Text.UTF8Encoding());
				xtw.Formatting = System.Xml.Formatting.Indented;
				xtw.IndentChar = ' ';
				xtw.Indentation = 3;
				oXmlSerializer.Serialize(xtw,this);										
			} 
			catch(Exception e) 
			{
				this.ErrorMessage = e.Message;
				this.Error = true;
			}
			finally 			
			{
				if (xtw != null)	//set in the try
					xtw.Close();
			}

			if (this.Error)
				return false;
				
			return true;
		}

		/// <summary>
		/// Loads an XML formatted UserInterface object from the specified path
		/// </summary>
		public bool Load(ref DataRowContainerGenerator dg,System.IO.Stream fs)		
		{
			// ** return if the file doesn't exist			
			if (fs == null && !System.IO.File.Exists(this.FileName))
				return false;

			System.Xml.XmlReader Reader = null;
			System.Xml.Serialization.XmlSerializer Serializer = null;
			try 
			{
				// *** Create the XML serializer off our object type
				Serializer = new System.Xml.Serialization.XmlSerializer(this.GetType());

				// *** Open the file for reading
				if (fs == null)
					fs = new System.IO.FileStream(this.FileName,System.IO.FileMode.Open);
				
				// *** Create an XML reader from the stream
				System.Xml.XmlTextReader TextReader = new System.Xml.XmlTextReader(fs);
				TextReader.XmlResolver = null;
				Reader = TextReader;   
				
				// *** Read and return the deserialized object
				dg = (DataRowContainerGenerator) Serializer.Deserialize(Reader);
			} 
			catch(Exception e) 
			{
				this.ErrorMessage = e.Message; 
				return false;
			}
			finally 
			{
				if (fs != null) 
					fs.Close();
				if (Reader != null) 
					Reader.Close();
			}

			return true;		
		}

		/// <summary>
		/// Generates the DataRowContainer base class that is
		/// to be embedded into the generated DataRowContainer class.
		/// </summary>
		/// <param name="sb"></param>
		private void GenerateDataRowContainer(StringBuilder sb) 
		{
			sb.Append(
@"
	/// <summary>
	/// This class is a base class container class that holds typed members
	/// of a data row. The content of these subclasses is usually generated
	/// throgh the DataRowContainerGenerator tool provided in the Tools
	/// directory.
	/// </summary>
	public abstract class wwDataRowContainer
	{
		protected DataRow DataRow;
		protected bool ColumnsCreated = false;

		/// <summary>
		/// Determines whether the class creates columns for each 
		/// fields and then accesses the fields through these columns
		/// for more efficient access. 
		/// 
		/// More efficient for access, but overhead in creating the column 
		/// objects in the first place. Use this option only if you plan
		/// to access a lot of field value probably in a loop.
		/// </summary>
		public bool UseColumns = false;


		/// <summary>
		/// Base parmeterless constructor
		/// </summary>
		public wwDataRowContainer()
		{
		}

		/// <summary>
		/// Constructor that allows passing in a reference to 
		/// a datarow that can automatically parse the object.
		/// </summary>
		public wwDataRowContainer(DataRow Row) 
		{
			this.DataRow = Row;
			if (this.UseColumns && !ColumnsCreated) 
				this.CreateColumns();
		}

		/// <summary>
		/// Sets the current DataRow member
		/// </summary>
		public void SetDataRow(DataRow Row) 
		{
			this.DataRow = Row;
			if (this.UseColumns && !ColumnsCreated) 
				this.CreateColumns();

		}

		protected abstract void CreateColumns();
	}

	//	
	// *** Start of DataRow classes that map to each table
	//
 
");

		}

		/// <summary>
		/// Called internally for setting the error message and flag.
		/// </summary>
		/// <param name="Errormessage"></param>
		protected void SetError(string Errormessage) 
		{
			if (Errormessage.Length == 0) 
			{
				this.ErrorMessage = "";
				this.Error = false;
				return;
			}
			this.ErrorMessage = Errormessage;
			this.Error = true;
		}
	}
}
