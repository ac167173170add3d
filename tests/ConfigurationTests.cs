/*
 * Checks the connection strings that DataAccessConfiguration and ObjectDataAccessConfiguration
 * build from server, login, password and database, comparing them with fixed expected texts. A
 * null or empty password is left out, a null login gives integrated security, and a missing server
 * or database, or a password without a login, throws ArgumentNullException.
 */
using System;
using System.Xml;
using Velletec.Library.DataAccess.ObjectDataAccess;
using Xunit;

// The library keeps static state (mapping cache, global transaction, concurrency handler).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velletec.Library.DataAccess.Tests
{
	// J1: connection configuration.
	public class ConfigurationTests
	{
		/// <summary>
		/// Key order and spelling are compared exactly, so these strings pin down the builder's
		/// output word for word.
		/// </summary>
		const string Integrated = "packet size=4096;data source=srv;integrated security=True;persist security info=False;initial catalog=app";
		const string UserOnly = "packet size=4096;user id=bob;data source=srv;persist security info=False;initial catalog=app";
		const string UserAndPassword = "packet size=4096;user id=bob;password=pw;data source=srv;persist security info=False;initial catalog=app";

		[Fact]
		public void CreateForMSSQL_BuildsTheConnectionString()
		{
			DataAccessConfiguration config = DataAccessConfiguration.CreateForMSSQL("srv", "bob", "pw", "app");
			Assert.Equal(UserAndPassword, config.ConnectionString);
			Assert.Equal(DatabaseType.MSSQL, config.DatabaseType);
		}

		[Fact]
		public void ConnectionStringForms_FollowLoginAndPassword()
		{
			XmlDocument mapping = new XmlDocument();
			Assert.Equal(Integrated, DataAccessConfiguration.CreateForMSSQL("srv", null, null, "app").ConnectionString);
			Assert.Equal(UserOnly, DataAccessConfiguration.CreateForMSSQL("srv", "bob", null, "app").ConnectionString);
			// The object form takes the database before the login, while the plain form takes it
			// last.
			Assert.Equal(Integrated, ObjectDataAccessConfiguration.CreateForMSSQL("srv", "app", null, null, mapping).ConnectionString);
			Assert.Equal(UserOnly, ObjectDataAccessConfiguration.CreateForMSSQL("srv", "app", "bob", null, mapping).ConnectionString);

			ObjectDataAccessConfiguration objectConfig = ObjectDataAccessConfiguration.CreateForMSSQL("srv", "app", "bob", "pw", mapping);
			Assert.Equal(UserAndPassword, objectConfig.ConnectionString);
			// ToString must not reveal the password that ConnectionString holds.
			Assert.DoesNotContain("=pw", objectConfig.ToString());
		}

		[Fact]
		public void EmptyPassword_CountsAsNone()
		{
			Assert.Equal(Integrated, DataAccessConfiguration.CreateForMSSQL("srv", null, "", "app").ConnectionString);
			Assert.Equal(UserOnly, DataAccessConfiguration.CreateForMSSQL("srv", "bob", "", "app").ConnectionString);
			Assert.Equal(UserOnly, ObjectDataAccessConfiguration.CreateForMSSQL("srv", "app", "bob", "", null).ConnectionString);
		}

		[Fact]
		public void MissingServerDatabaseOrLogin_Throws()
		{
			Assert.Throws<ArgumentNullException>(() => DataAccessConfiguration.CreateForMSSQL(null, "bob", "pw", "app"));
			Assert.Throws<ArgumentNullException>(() => DataAccessConfiguration.CreateForMSSQL("srv", "bob", "pw", null));
			// A password with a null login throws instead of falling back to integrated security.
			Assert.Throws<ArgumentNullException>(() => DataAccessConfiguration.CreateForMSSQL("srv", null, "pw", "app"));
			Assert.Throws<ArgumentNullException>(() => ObjectDataAccessConfiguration.CreateForMSSQL(null, "app", "bob", "pw", null));
			Assert.Throws<ArgumentNullException>(() => ObjectDataAccessConfiguration.CreateForMSSQL("srv", null, "bob", "pw", null));
			Assert.Throws<ArgumentNullException>(() => ObjectDataAccessConfiguration.CreateForMSSQL("srv", "app", null, "pw", null));
		}
	}
}
