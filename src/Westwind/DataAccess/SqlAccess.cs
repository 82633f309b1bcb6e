using System;
using System.Data;
using System.Data.SqlClient;

namespace Westwind.DataAccess
{
	/// <summary>
	/// SQL Server Access Class.  This class can accept SQL Selects and return
	/// them in a DataSet / DataTable.
	/// </summary>
	public class SqlAccess
	{		
		protected SqlConnection Conn;

		/// <summary>
		/// Holds an instance to a disconnected dataset. You can use this
		/// to access the instance directly or when running manual
		/// processes that you would like to persist/maintain in scope
		/// between queries
		/// </summary>
		public DataSet DataSet;

		/// <summary>
		/// Connection String.
		/// </summary>
		public string ConnectionString;

		/// <summary>
		/// The last table that was selected. Useful for update operations.
		/// </summary>
		public string TableName = "";

		/// <summary>
		/// The primary key field name. Useful for update operations.
		/// </summary>
		public string PkField = "Pk";

		/// <summary>
		/// Last Error Message
		/// </summary>
		public string ErrorMsg = "";

		/// <summary>
		/// Error flag.
		/// </summary>
		public bool Error = false;


		/// <summary>
		/// Constructor.
		/// </summary>
		public SqlAccess()
		{			
		}


		/// <summary>
		/// Open a connection.
		/// </summary>
		protected bool Open()
		{					
			// *** Create the connection
			if (this.Conn == null)
			{
				try
				{
					this.Conn = new SqlConnection(this.ConnectionString);
				}
				catch(Exception e) {
					this.SetError(e.Message);
					return false;
				}
			}

			// *** Only open if it isn't open already
			if (this.Conn.State != System.Data.ConnectionState.Open)
			{
				try
				{
					this.Conn.Open();
				}
				catch(Exception e) 
				{
					this.SetError(e.Message);
					return false;
				}
			}


			// *** Create a new dataset
			if (this.DataSet == null)
			{
				this.DataSet = new DataSet();
			}

			return true;
		}

		/// <summary>
		/// Assumes Open has created Conn; Execute only calls this after a successful Open.
		/// </summary>
		protected bool Close()
		{
			// *** If we don't have a connection we are closed
			if (this.Conn.State != System.Data.ConnectionState.Open)
				return true;

			try
			{
				Conn.Close();
			}
			catch(Exception e) {
				this.SetError(e.Message);
				return false;
			}

			return true;
		}


		/// <summary>
		/// Executes a query and returns a datatable which is added to
		/// the internal DataSet object (as well as returned to you).
		/// 
		/// Return value is the number of rows or -1 on error.
		/// </summary>
		/// <param name="SQL">SQL Query to Execute</param>
		/// <param name="Cursor">DataSet Table to Create.</param>
		/// <returns>Number of records selected or -1 on error.</returns>
		public int Execute(string SQL,string Cursor)
		{   
			if (!this.Open())
				return -1;

			SqlDataAdapter da = new SqlDataAdapter();
			da.SelectCommand = new SqlCommand(SQL,this.Conn);

			// *** If the result table already exists remove it
			if (this.DataSet.Tables.Contains(Cursor))
				this.DataSet.Tables.Remove(Cursor);
			
			try 
			{
				da.Fill(this.DataSet,Cursor);
			}
			catch(Exception e) 
			{
				this.SetError(e.Message);			
				this.Close();
				return -1;
			}

			this.Close();

			// Row count of the filled table; zero is a valid result, only -1 signals an error.
			return this.DataSet.Tables[Cursor].Rows.Count;			
		}


		/// <summary>
		/// Sets the internal object error properties.
		/// </summary>
		/// <param name="lcErrormsg">Error Message</param>
		protected void SetError(string lcErrormsg)
		{
			if (lcErrormsg.Length == 0)
			{
				this.ErrorMsg = "";
				this.Error = false;
				return;
			}
			
			this.ErrorMsg = lcErrormsg;
			this.Error = true;
		
		}					

		
	}			
}
