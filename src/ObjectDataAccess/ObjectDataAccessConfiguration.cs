using System.Xml;
namespace Velletec.Library.DataAccess.ObjectDataAccess
{
	/// <summary>
	/// This extends the DataAccessConfiguration object with a capability to hold information about business objects.
	/// <remarks>
	/// The class encapsulates all vaiables needed to initialize ObjectDataAccess. It is required in the constructor
	/// of the class.
	/// </remarks>
	/// </summary>
	public class ObjectDataAccessConfiguration : DataAccessConfiguration
	{
		private XmlDocument _mappingXml;

		#region Public Methods
		public XmlDocument MappingXml
		{
			get { return _mappingXml; }
			set { _mappingXml = value; }
		}
		#endregion

		#region Public Static Methods

		/// <summary>
		/// DatabaseType is left at its default, MSSQL, which is the first enum member.
		/// </summary>
		public static ObjectDataAccessConfiguration CreateForMSSQL(string connectionString, XmlDocument mappingXml)
		{
			ObjectDataAccessConfiguration config = new ObjectDataAccessConfiguration();
			config.ConnectionString = connectionString;
			config.MappingXml = mappingXml;

			return config;
		}

		/// <summary>
		/// Arguments come in the order server, database, login, password, unlike
		/// DataAccessConfiguration.CreateForMSSQL, which takes database last. The connection string
		/// rules are the same.
		/// </summary>
		public static ObjectDataAccessConfiguration CreateForMSSQL(string server, string database, 
			string login, string password, XmlDocument mappingXml)
		{
			if (password == string.Empty) password = null;
			if (server == null)
			{
				throw new System.ArgumentNullException("server parameter can't have null value.");
			}
			if (database == null)
			{
				throw new System.ArgumentNullException("database parameter can't have null value.");
			}
			if (login == null && password != null)
			{
				throw new System.ArgumentNullException("login parameter can't have null value.");
			}
			string connectionString = null;
			// With no login and no password, integrated security is used. An empty password has
			// already been turned into null.
			if (login == null && password == null)
			{
				connectionString = string.Format("packet size=4096;data source={0};integrated security=True;persist security info=False;initial catalog={1}", server, database);
			}
			else if (password != null)
			{
				connectionString = string.Format("packet size=4096;user id={0};password={1};data source={2};persist security info=False;initial catalog={3}", login, password, server, database);
			}
			else
			{
				connectionString = string.Format("packet size=4096;user id={0};data source={1};persist security info=False;initial catalog={2}", login, server, database);
			}
			return CreateForMSSQL(connectionString, mappingXml);
		}
		#endregion

		/// <summary>
		/// The password is left out, so the text can be logged or shown.
		/// </summary>
		public override string ToString()
		{
			System.Data.Common.DbConnectionStringBuilder builder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = ConnectionString };
			builder.Remove("password");
			builder.Remove("pwd");
			return string.Format("ObjectDataAccessConfiguration. ConnectionString={0}", builder.ConnectionString);
		}
	}
}
