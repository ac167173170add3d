/*
 * Runs one round trip against a SQL Server database. It drops any database already under the same
 * name and creates it anew. It then creates the Book table through the SQL text that LibraryAccess
 * registers under an enum key in its constructor, and stores two Book objects through the mapping
 * loaded from Book.xml beside the executable. Finally it prints the server time and the books
 * matching a Year criterion, and drops the database again. Host, user and password come from
 * environment variables with fallbacks. The object inserts need the table to exist, so the
 * CreateBookTable command has to run before them.
 */
using System;
using System.IO;
using System.Xml;
using Velletec.Library.DataAccess.DBUpdater.MSSQL;
using Velletec.Library.DataAccess.MSSQL;
using Velletec.Library.DataAccess.ObjectDataAccess;

namespace Velletec.Library.DataAccess.Example
{
	public class Book
	{
		public int Id { get; set; }
		public string Title { get; set; }
		public int Year { get; set; }
	}

	/// <summary>The program's own commands, registered by enum key.</summary>
	class LibraryAccess : MSSQLDataAccess
	{
		public enum Keys { CreateBookTable }

		public LibraryAccess(DataAccessConfiguration configuration)
		{
			Configuration = configuration;
			Commands.Set(Keys.CreateBookTable, "CREATE TABLE Book (Id int NOT NULL PRIMARY KEY, Title nvarchar(100) NULL, Year int NULL)");
		}
	}

	/// <summary>
	/// Creates a database, stores two books as objects, reads them back by a criterion and drops the
	/// database again. Login from SQLSERVER_HOST, SQLSERVER_USER and SQLSERVER_PASSWORD.
	/// </summary>
	static class Program
	{
		static void Main()
		{
			string host = Environment.GetEnvironmentVariable("SQLSERVER_HOST") ?? "localhost";
			string login = Environment.GetEnvironmentVariable("SQLSERVER_USER") ?? "sa";
			string password = Environment.GetEnvironmentVariable("SQLSERVER_PASSWORD") ?? "StandIn.Pa55";
			const string database = "velletec_example";

			if (MSSQLDBCreator.DatabaseExists(host, login, password, database))
			{
				MSSQLDBCreator.DropDatabase(host, login, password, database, true);
			}
			MSSQLDBCreator.CreateDatabase(host, login, password, database);
			Console.WriteLine("Created database {0}", database);

			LibraryAccess library = new LibraryAccess(DataAccessConfiguration.CreateForMSSQL(host, login, password, database));
			library.ExecuteNonQuery(LibraryAccess.Keys.CreateBookTable);

			XmlDocument mapping = new XmlDocument();
			mapping.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Book.xml"));
			ObjectDataAccess.ObjectDataAccess books = ObjectDataAccess.ObjectDataAccess.Create(
				ObjectDataAccessConfiguration.CreateForMSSQL(host, database, login, password, mapping));
			books.Insert(new Book { Id = 1, Title = "Candide", Year = 1759 });
			books.Insert(new Book { Id = 2, Title = "Dune", Year = 1965 });

			Console.WriteLine("Server time: {0:yyyy-MM-dd HH:mm:ss}", library.GetServerTime());
			Console.WriteLine("Books published after 1800:");
			// Of the two rows stored above, Dune (1965) meets the criterion Year greater than 1800
			// and Candide (1759) does not.
			foreach (Book book in books.GetAllByCriteria<Book>(Constraint.Create(BinaryOperator.GreaterThan, "Year", 1800)))
			{
				Console.WriteLine("  {0}: {1} ({2})", book.Id, book.Title, book.Year);
			}

			MSSQLDBCreator.DropDatabase(host, login, password, database, true);
			Console.WriteLine("Dropped database {0}", database);
		}
	}
}
