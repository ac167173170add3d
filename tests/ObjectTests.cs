/*
 * Maps plain classes to tables through the XML in ObjectAccess and checks what ObjectDataAccess
 * does with them. It covers insert, update, save and delete, lookups by id, criteria and command,
 * and then the constraint language: operators, NULL values, joins, ordering, paging and distinct.
 * Each test gets new tables from the ObjectTests constructor, and most use the four people and
 * three cities of AddPeople. Expected id lists are worked out from that data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Velletec.Library.DataAccess.ObjectDataAccess;
using Xunit;

namespace Velletec.Library.DataAccess.Tests
{
	// Mapped classes of the object tests: the key in a field (City) and in a property (Person).
	public class City
	{
		/// <summary>
		/// These fields have no setters, and the mapping names _id and _name, so the mapper reads
		/// and fills these private fields directly.
		/// </summary>
		private int _id;
		private string _name;

		public City(int id, string name) { _id = id; _name = name; }
		public int Id { get { return _id; } }
		public string Name { get { return _name; } }
	}

	/// <summary>
	/// The tests see Initialized true on objects returned by GetById, so InitializeObject runs
	/// after a load.
	/// </summary>
	public class Person : IInitializableObject
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public int? Age { get; set; }
		public int? CityId { get; set; }
		/// <summary>
		/// CityName is notInTable in the mapping, so only a command that selects it, such as
		/// WithCity, fills it.
		/// </summary>
		public string CityName { get; set; }
		/// <summary>
		/// Created is read-only in the mapping, so its value comes from the column's getdate()
		/// default, not from the object.
		/// </summary>
		public DateTime? Created { get; set; }
		/// <summary>
		/// A public field left out of the mapping, so it reflects only the callback.
		/// </summary>
		public bool Initialized;

		public void InitializeObject() { Initialized = true; }
	}

	// Key and members in public fields, in a table whose name has a space.
	public class Tag
	{
		/// <summary>
		/// Tag uses fields instead of properties, mapped the same way. Weight goes through dbType
		/// Double, and its float? round-trips 1.5 exactly.
		/// </summary>
		public int Id;
		public string Label;
		public short Rank;
		public float? Weight;
	}

	/// <summary>
	/// Its mapping extends Person, so it shares j10_person and Person's columns and adds Salary.
	/// </summary>
	public class Employee : Person
	{
		public decimal? Salary { get; set; }
	}

	/// <summary>
	/// Student has no mapping of its own. The tests show it stored and read through Person's
	/// mapping.
	/// </summary>
	public class Student : Person
	{
	}

	/// <summary>Age plus a number, above a bound: a condition of the caller's own.</summary>
	public class AgeIn : CustomConstraint
	{
		/// <summary>
		/// getUniqueParameterName keeps this parameter from clashing with others in the same
		/// command when AgeIn is combined with other constraints. Worked: ages 30, 40, null and 50
		/// give 35, 45, null and 55 against 40, so Bob and Alf match.
		/// </summary>
		public override string Get(ref ParameterCollection parameters, GetUniqueParameterNameDelegate getUniqueParameterName)
		{
			string name = getUniqueParameterName("Age");
			parameters.Set(name, 40);
			// GetColumnName turns the member name Age into the column reference used in the query.
			return string.Format("({0} + 5 > {1})", GetColumnName("Age"), name);
		}
	}

	public class ObjectAccess : ObjectDataAccess.ObjectDataAccess
	{
		public enum Keys { WithCity }

		/// <summary>
		/// Mapping is a static field, so it is loaded before this base constructor call reads it.
		/// </summary>
		public ObjectAccess() : base(ObjectDataAccessConfiguration.CreateForMSSQL(TestServer.Host, TestServer.Database, TestServer.Login, TestServer.Password, Mapping))
		{
			// The query fills CityName, a notInTable member, from the joined city. The inner join
			// drops people without a city.
			Commands.Set(Keys.WithCity, "SELECT p.Id, p.Name, p.Age, p.CityId, p.Created, c.Name AS CityName FROM j10_person p JOIN j10_city c ON c.Id = p.CityId ORDER BY p.Id");
		}

		/// <summary>
		/// Each type gives its table and key member, and members are fields or properties as the
		/// class declares them. The join on CityId lets constraints reach City without an explicit
		/// clause.
		/// </summary>
		static readonly XmlDocument Mapping = load(@"<map xmlns='http://velletecsoftware.com/schemas/datamapper/1.0'>
  <type name='Velletec.Library.DataAccess.Tests.City' tableName='j10_city' primaryKeyMember='_id'>
    <mappings>
      <mapping member='_id' column='Id' dbType='Int32'/>
      <mapping member='_name' column='Name' dbType='String' size='50'/>
    </mappings>
  </type>
  <type name='Velletec.Library.DataAccess.Tests.Person' tableName='j10_person' primaryKeyMember='Id'>
    <mappings>
      <mapping member='Id' column='Id' dbType='Int32'/>
      <mapping member='Name' column='Name' dbType='String' size='50'/>
      <mapping member='Age' column='Age' dbType='Int32'/>
      <mapping member='CityId' column='CityId' dbType='Int32'/>
      <mapping member='Created' column='Created' dbType='DateTime' readOnly='true'/>
      <mapping member='CityName' column='CityName' dbType='String' notInTable='true'/>
    </mappings>
    <joins>
      <join column='CityId' type='Velletec.Library.DataAccess.Tests.City'/>
    </joins>
  </type>
  <type name='Velletec.Library.DataAccess.Tests.Tag' tableName='j10 tag' primaryKeyMember='Id'>
    <mappings>
      <mapping member='Id' column='Id' dbType='Int32'/>
      <mapping member='Label' column='Label' dbType='String' size='50'/>
      <mapping member='Rank' column='Rank' dbType='Int16'/>
      <mapping member='Weight' column='Weight' dbType='Double'/>
    </mappings>
  </type>
  <type name='Velletec.Library.DataAccess.Tests.Employee' extends='Velletec.Library.DataAccess.Tests.Person'>
    <mappings>
      <mapping member='Salary' column='Salary' dbType='Decimal'/>
    </mappings>
  </type>
</map>");

		static XmlDocument load(string xml)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			return document;
		}
	}

	// J10 and J11: objects stored and queried through the mapping XML.
	public class ObjectTests
	{
		/// <summary>
		/// xUnit builds a new instance per test, so each test has its own ObjectAccess.
		/// </summary>
		readonly ObjectAccess access = new ObjectAccess();

		public ObjectTests()
		{
			// Dropping and recreating the three tables gives each test empty tables. [j10 tag]
			// needs brackets because of its space.
			TestServer.Run("DROP TABLE IF EXISTS j10_person; DROP TABLE IF EXISTS j10_city; DROP TABLE IF EXISTS [j10 tag]");
			TestServer.Run("CREATE TABLE j10_city (Id int NOT NULL PRIMARY KEY, Name nvarchar(50) NULL)");
			// Salary is here because Employee rows share j10_person with Person rows.
			TestServer.Run("CREATE TABLE j10_person (Id int NOT NULL PRIMARY KEY, Name nvarchar(50) NULL, Age int NULL, CityId int NULL, " +
				"Created datetime NULL DEFAULT (getdate()), Salary decimal(10, 2) NULL)");
			TestServer.Run("CREATE TABLE [j10 tag] (Id int NOT NULL PRIMARY KEY, Label nvarchar(50) NULL, Rank smallint NULL, Weight float NULL)");
		}

		/// <summary>
		/// Oslo has no people, Alf has no city and Cid's Age is NULL. The expected results below
		/// rely on these gaps.
		/// </summary>
		void AddPeople()
		{
			access.Insert(new City(1, "Paris"));
			access.Insert(new City(2, "Rome"));
			access.Insert(new City(3, "Oslo"));
			access.Insert(new Person { Id = 1, Name = "Ann", Age = 30, CityId = 1 });
			access.Insert(new Person { Id = 2, Name = "Bob", Age = 40, CityId = 1 });
			access.Insert(new Person { Id = 3, Name = "Cid", Age = null, CityId = 2 });
			access.Insert(new Person { Id = 4, Name = "Alf", Age = 50, CityId = null });
		}

		static int[] Ids(IEnumerable<Person> people)
		{
			return people.Select(p => p.Id).ToArray();
		}

		int[] Where(Constraint constraint)
		{
			// Sorted so that results compare as sets, since the criteria here give no order.
			return Ids(access.GetAllByCriteria<Person>(constraint)).OrderBy(i => i).ToArray();
		}

		[Fact]
		public void Objects_AreInsertedUpdatedSavedAndDeleted()
		{
			City paris = new City(1, "Paris");
			// Insert, Update, Save and Delete return the affected row count, which is 1 for one
			// object.
			Assert.Equal(1, access.Insert(paris));
			Person ann = new Person { Id = 1, Name = "Ann", Age = 30, CityId = 1, Created = new DateTime(2000, 1, 1) };
			Assert.Equal(1, access.Insert(ann));
			ann.Name = "Anna";
			Assert.Equal(1, access.Update(ann));

			Person read = access.GetById<Person>(1);
			Assert.Equal("Anna", read.Name);
			Assert.Equal(30, read.Age);
			Assert.True(read.Initialized);
			// The 2000 date set above was never written, because Created is readOnly and took the
			// default.
			Assert.InRange(read.Created.Value, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

			Person bob = new Person { Id = 2, Name = "Bob" };
			// Save inserts Bob since id 2 is absent, then updates him once he exists. The count of
			// 2 shows no duplicate row.
			Assert.Equal(1, access.Save(bob));
			bob.Age = 41;
			Assert.Equal(1, access.Save(bob));
			Assert.Equal(41, access.GetById<Person>(2).Age);
			Assert.Equal(2, access.CountAll<Person>());

			// Delete accepts either an object or just the key value.
			Assert.Equal(1, access.Delete(ann));
			Assert.Equal(1, access.Delete(paris));
			Assert.Equal(1, access.Delete<Person>(2));
			Assert.Equal(0, access.CountAll<Person>());
			Assert.Equal(0, access.CountAll<City>());
		}

		[Fact]
		public void PublicFields_AreInsertedReadAndDeleted()
		{
			Assert.Equal(1, access.Insert(new Tag { Id = 1, Label = "red", Rank = 2, Weight = 1.5f }));
			Tag red = access.GetById<Tag>(1);
			Assert.Equal("red", red.Label);
			Assert.Equal(2, red.Rank);
			Assert.Equal(1.5f, red.Weight);
			Assert.Equal(1, access.Save(new Tag { Id = 2, Label = "blue" }));
			// Only the key needs to be set for a delete.
			Assert.Equal(1, access.Delete(new Tag { Id = 2 }));
			Assert.Equal(1, access.Delete(new Tag { Id = 1 }));
			Assert.Equal(0, access.CountAll<Tag>());
		}

		[Fact]
		public void ExtendsAndBaseTypeFallback_MapSubclasses()
		{
			access.Insert(new Employee { Id = 5, Name = "Eve", Salary = 1234.5m });
			access.Insert(new Student { Id = 6, Name = "Sam", Age = 19 });
			Assert.Equal(1234.5m, access.GetById<Employee>(5).Salary);
			Student student = access.GetById<Student>(6);
			Assert.Equal("Sam", student.Name);
			Assert.True(student.Initialized);
			// Employee and Student rows both live in j10_person, so deleting Person ids 5 and up
			// removes 2.
			Assert.Equal(2, access.DeleteByCriteria<Person>(Constraint.Create(BinaryOperator.GreaterOrEqual, "Id", 5)));
		}

		[Fact]
		public void Queries_FindByIdCriteriaAndCommand()
		{
			AddPeople();
			Assert.Equal("Bob", access.GetByCriteria<Person>(Constraint.Create(BinaryOperator.Equal, "Age", 40)).Name);
			Assert.Equal("Rome", access.GetById<City>(2).Name);
			// A missing id gives null, not an exception.
			Assert.Null(access.GetById<Person>(99));
			Assert.Equal(new[] { 1, 2, 3, 4 }, Ids(access.GetAll<Person>()).OrderBy(i => i));
			Assert.Equal(new[] { 1, 2 }, Where(Constraint.Create(BinaryOperator.Equal, "CityId", 1)));
			Assert.True(access.Exists<Person>(3));
			Assert.False(access.Exists(9, typeof(Person)));
			Assert.True(access.ExistsByCriteria<Person>(Constraint.Create(BinaryOperator.Equal, "Name", "Cid")));
			Assert.False(access.ExistsByCriteria<Person>(Constraint.Create(BinaryOperator.Equal, "Name", "Zed")));
			Assert.Equal(4, access.CountAll<Person>());
			// Ages above 35 are Bob's 40 and Alf's 50. Cid's NULL age never compares true.
			Assert.Equal(2, access.CountAllByCriteria<Person>(Constraint.Create(BinaryOperator.GreaterThan, "Age", 35)));

			List<Person> withCity = access.GetAllFromCommand<Person>(ObjectAccess.Keys.WithCity);
			// Alf has no city and the join is inner, so three people remain, in Id order.
			Assert.Equal(new[] { "Paris", "Paris", "Rome" }, withCity.Select(p => p.CityName));
			// The single-object form returns the first row, which is Ann in Paris.
			Assert.Equal("Paris", access.GetFromCommand<Person>(ObjectAccess.Keys.WithCity).CityName);
			CommandDefinition byName = access.GetCommandDefinition<Person>(Constraint.Create(BinaryOperator.Equal, "Name", "Cid"));
			// The generated SELECT lists only table columns, leaving out CityName. It names the
			// parameter after the member with a _1 suffix.
			Assert.Equal("SELECT   [Id], [Name], [Age], [CityId], [Created] FROM [j10_person]  WHERE  ([Name] = @Name_1) ", byName.Text);
			Assert.Equal("Cid", byName.Parameters["@Name_1"].Value);

			// An ad hoc command with its own parameter collection, used instead of a registered
			// key.
			CommandDefinition inRome = new CommandDefinition("SELECT p.Id, p.Name, p.Age, p.CityId, p.Created, c.Name AS CityName " +
				"FROM j10_person p JOIN j10_city c ON c.Id = p.CityId WHERE c.Name = @City", new ParameterCollection());
			inRome.Parameters.Set("@City", "Rome");
			Assert.Equal("Cid", access.GetFromCommand<Person>(inRome).Name);
			Assert.Equal(new[] { "Rome" }, access.GetAllFromCommand<Person>(inRome).Select(p => p.CityName));
		}

		[Fact]
		public void Operators_AndNullValues()
		{
			AddPeople();
			// Ann and Alf match lowercase 'a%', so this expects the server's collation to be
			// case-insensitive.
			Assert.Equal(new[] { 1, 4 }, Where(Constraint.Create(BinaryOperator.Like, "Name", "a%")));
			// Cid is absent because NULL <> 40 is not true in SQL.
			Assert.Equal(new[] { 1, 4 }, Where(Constraint.Create(BinaryOperator.NotEqual, "Age", 40)));
			Assert.Equal(new[] { 1 }, Where(Constraint.Create(BinaryOperator.LessThan, "Age", 40)));
			Assert.Equal(new[] { 1, 2 }, Where(Constraint.Create(BinaryOperator.LessOrEqual, "Age", 40)));
			Assert.Equal(new[] { 2, 4 }, Where(Constraint.Create(BinaryOperator.GreaterOrEqual, "Age", 40)));
			Assert.Equal(new[] { 4 }, Where(Constraint.Create(BinaryOperator.GreaterThan, "Age", 40)));
			// A comparison with null becomes a NULL test, which matches only Cid. Ordering
			// operators with null are rejected below.
			Assert.Equal(new[] { 3 }, Where(Constraint.Create(BinaryOperator.Equal, "Age", null)));
			Assert.Equal(new[] { 1, 2, 4 }, Where(Constraint.Create(BinaryOperator.NotEqual, "Age", null)));
			Assert.Throws<ObjectDataAccessException>(() => Where(Constraint.Create(BinaryOperator.LessThan, "Age", null)));
		}

		[Fact]
		public void Branches_AndCustomConstraint()
		{
			AddPeople();
			Constraint paris = Constraint.Create(BinaryOperator.Equal, "CityId", 1);
			Constraint old = Constraint.Create(BinaryOperator.GreaterThan, "Age", 35);
			// Paris people are 1 and 2, and those over 35 are 2 and 4, so And gives 2 and Or gives
			// 1, 2 and 4.
			Assert.Equal(new[] { 2 }, Where(Constraint.Create(NaryOperator.And, paris, old)));
			Assert.Equal(new[] { 1, 2, 4 }, Where(Constraint.Create(NaryOperator.Or, paris, old)));
			// Not Paris gives only Cid. Alf's NULL CityId makes the inner test unknown, and NOT of
			// unknown stays unknown.
			Assert.Equal(new[] { 3 }, Where(Constraint.Create(UnaryOperator.Not, paris)));
			Assert.Equal(new[] { 2, 4 }, Where(new AgeIn()));
			// AgeIn nests inside And just like a built-in constraint.
			Assert.Equal(new[] { 2 }, Where(Constraint.Create(NaryOperator.And, paris, new AgeIn())));
		}

		[Fact]
		public void Joins_MappedAndByClauses()
		{
			AddPeople();
			// _name is City's member name, so the constraint is written in City's terms.
			Constraint inParis = Constraint.Create(BinaryOperator.Equal, "_name", "Paris");
			// The mapped CityId join to City is used without any clause.
			Assert.Equal(new[] { 1, 2 }, Where(Constraint.CreateJoin(typeof(City), inParis)));
			// The same mapped join works from City's side, giving the city of the person named
			// Bob.
			List<City> bobsCity = access.GetAllByCriteria<City>(Constraint.CreateJoin(typeof(Person), Constraint.Create(BinaryOperator.Equal, "Name", "Bob")));
			Assert.Equal("Paris", bobsCity.Single().Name);

			// An explicit clause equating City's _id with Person's CityId gives the same result.
			// The next call omits the type and still matches.
			Assert.Equal(new[] { 1, 2 }, Where(Constraint.CreateJoin(typeof(City), inParis,
				JoinClause.Create("_id", BinaryOperator.Equal, typeof(Person), "CityId"))));
			Assert.Equal(new[] { 1, 2 }, Where(Constraint.CreateJoin(typeof(City), inParis,
				JoinClause.Create("_id", BinaryOperator.Equal, "CityId"))));
			// Aliases c and p name the joined City and the root Person, so the clause can refer to
			// the root by alias. Rome holds only Cid.
			Assert.Equal(new[] { 3 }, Where(Constraint.CreateRoot(
				Constraint.CreateJoin(typeof(City), "c", Constraint.Create(BinaryOperator.Equal, "_name", "Rome"),
					JoinClause.Create("_id", BinaryOperator.Equal, typeof(Person), "CityId", "p")), "p")));
			// People living where Bob lives: the second join's clause refers to the first join's alias.
			Assert.Equal(new[] { 1, 2 }, Where(Constraint.Create(NaryOperator.And,
				Constraint.CreateJoin(typeof(City), "c", null, JoinClause.Create("_id", BinaryOperator.Equal, "CityId")),
				Constraint.CreateJoin(typeof(Person), "n", Constraint.Create(BinaryOperator.Equal, "Name", "Bob"),
					JoinClause.Create("CityId", BinaryOperator.Equal, typeof(City), "_id", "c")))));
		}

		[Fact]
		public void Ordering_PagingAndDistinct()
		{
			AddPeople();
			Dictionary<string, OrderDirections> byName = new Dictionary<string, OrderDirections> { { "Name", OrderDirections.Desc } };
			// Names in descending order are Cid, Bob, Ann and Alf, which are ids 3, 2, 1 and 4.
			Assert.Equal(new[] { 3, 2, 1, 4 }, Ids(access.GetAllByCriteria<Person>(Constraint.CreateRoot(byName))));
			Assert.True(access.ExistsByCriteria<Person>(Constraint.CreateRoot(byName)));
			// The two numbers are offset and count. Skipping 1 and taking 2 gives Bob and Ann,
			// skipping 0 gives Cid and Bob, and skipping 2 with a count of 5 leaves only Ann and
			// Alf.
			Assert.Equal(new[] { 2, 1 }, Ids(access.GetAllByCriteria<Person>(Constraint.CreateRoot(byName, 1, 2))));
			Assert.Equal(new[] { 3, 2 }, Ids(access.GetAllByCriteria<Person>(Constraint.CreateRoot(byName, 0, 2))));
			Assert.Equal(new[] { 1, 4 }, Ids(access.GetAllByCriteria<Person>(Constraint.CreateRoot(byName, 2, 5,
				Constraint.Create(BinaryOperator.NotEqual, "Name", "Zed")))));
			// Cid's Age is NULL, which sorts lowest.
			Dictionary<string, OrderDirections> byAge = new Dictionary<string, OrderDirections> { { "Age", OrderDirections.Asc } };
			// Ascending ages NULL, 30, 40 and 50 belong to Cid, Ann, Bob and Alf, so skipping one
			// leaves Ann and Bob.
			Assert.Equal(new[] { 1, 2 }, Ids(access.GetAllByCriteria<Person>(Constraint.CreateRoot(byAge, 1, 2))));
			byAge["Age"] = OrderDirections.Desc;
			Assert.Equal(new[] { 4, 2, 1, 3 }, Ids(access.GetAllByCriteria<Person>(Constraint.CreateRoot(byAge))));

			// A join with no constraint keeps only cities that have at least one person.
			Constraint withPeople = Constraint.CreateJoin(typeof(Person), null);
			// Paris appears once per resident and Rome once, making 3 rows. With distinct set,
			// Paris and Rome give 2, and Oslo never appears.
			Assert.Equal(3, access.GetAllByCriteria<City>(Constraint.CreateRoot(withPeople)).Count);
			Assert.Equal(2, access.GetAllByCriteria<City>(Constraint.CreateRoot(withPeople, true)).Count);
		}
	}
}
