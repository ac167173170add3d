// Stand-in for Microsoft SQL Server: a TDS server on localhost whose sessions run on PostgreSQL.
// Settings (argument or environment): port (SQLSERVER_PORT, 1433), PostgreSQL host, port and database
// (PGHOST localhost, PGPORT 5432, PGDATABASE sqlserver).
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;

namespace SqlServerStandIn;

static class Program
{
	public static string PgHost, PgDatabase;
	public static int PgPort;

	static string Setting(string[] args, int index, string variable, string fallback) =>
		args.Length > index ? args[index] : Environment.GetEnvironmentVariable(variable) ?? fallback;

	static void Main(string[] args)
	{
		int port = int.Parse(Setting(args, 0, "SQLSERVER_PORT", "1433"));
		PgHost = Setting(args, 1, "PGHOST", "localhost");
		PgPort = int.Parse(Setting(args, 2, "PGPORT", "5432"));
		PgDatabase = Setting(args, 3, "PGDATABASE", "sqlserver");
		var threads = new List<Thread>();
		// Only the IPv4 and IPv6 loopback addresses are bound, so clients on other machines cannot
		// connect, whereas SQL Server can accept TCP connections on its network addresses.
		foreach (var address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
		{
			var listener = new TcpListener(address, port);
			try { listener.Start(); }
			catch (SocketException e) { Console.Error.WriteLine($"not listening on {address}: {e.Message}"); continue; }
			var thread = new Thread(() =>
			{
				while (true)
				{
					var client = listener.AcceptTcpClient();
					new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
				}
			});
			thread.Start();
			threads.Add(thread);
		}
		Console.WriteLine($"SQL Server stand-in listening on localhost:{port}, PostgreSQL {PgHost}:{PgPort}/{PgDatabase}");
		foreach (var thread in threads) thread.Join();
	}
}

/// <summary>One client connection: its PostgreSQL connection, transaction and SET options.</summary>
sealed class Session(TcpClient client)
{
	TdsStream tds;
	NpgsqlConnection pg;
	NpgsqlTransaction transaction;
	long transactionId;
	bool fmtOnly, noBrowseTable;
	Dictionary<string, RpcParameter> variables = new();
	(byte token, ushort status, ushort command, long count)? pendingDone;

	public void Run()
	{
		try
		{
			tds = new TdsStream(client.GetStream());
			while (tds.ReadMessage(out byte type, out byte[] payload, out bool reset))
			{
				if (reset) { fmtOnly = false; noBrowseTable = false; }
				var tw = new TokenWriter();
				pendingDone = null;
				switch (type)
				{
					case 0x12: tds.WriteMessage(0x04, PreloginReply()); continue;
					case 0x10:
						bool loggedIn = Login(payload, tw);
						tds.WriteMessage(0x04, tw.ToArray());
						if (!loggedIn) return;
						continue;
					case 0x01: Batch(payload, tw); break;
					case 0x03: Rpc(payload, tw); break;
					case 0x0E: TransactionManager(payload, tw); break;
					case 0x06: tw.Done(0xFD, 0x20, 0, 0); break;
					default: throw new NotSupportedException($"TDS message type 0x{type:X2}");
				}
				tds.WriteMessage(0x04, tw.ToArray());
			}
		}
		catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
		catch (Exception e) { Console.Error.WriteLine(e); }
		finally
		{
			pg?.Dispose();
			client.Close();
		}
	}

	static byte[] PreloginReply()
	{
		// VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty), MARS (off).
		return new byte[]
		{
			0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF,
			15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00,
		};
	}

	bool Login(byte[] p, TokenWriter tw)
	{
		string Field(int at) => Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, at), BitConverter.ToUInt16(p, at + 2) * 2);
		string user = Field(40);
		var password = new byte[BitConverter.ToUInt16(p, 46) * 2];
		for (int i = 0; i < password.Length; i++)
		{
			int b = p[BitConverter.ToUInt16(p, 44) + i] ^ 0xA5;
			password[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
		}
		string database = Field(68);
		if (database == "") database = "master";
		// Each SQL Server database becomes a lower-case schema of the one PostgreSQL database,
		// made the default by the search path; SQL Server keeps every database as a separate
		// catalog.
		string schema = database.ToLowerInvariant();
		var builder = new NpgsqlConnectionStringBuilder
		{
			Host = Program.PgHost, Port = Program.PgPort, Database = Program.PgDatabase,
			Username = user, Password = Encoding.Unicode.GetString(password), Pooling = false,
			SearchPath = "\"" + schema.Replace("\"", "\"\"") + "\", public", ApplicationName = schema, CommandTimeout = 0,
		};
		try
		{
			pg = new NpgsqlConnection(builder.ToString());
			pg.Open();
		}
		catch (PostgresException e) when (e.SqlState.StartsWith("28"))
		{
			tw.Message(0xAA, 18456, 1, 14, $"Login failed for user '{user}'.", 1);
			tw.Done(0xFD, 0x02, 0, 0);
			return false;
		}
		using (var check = new NpgsqlCommand("SELECT count(*) FROM pg_namespace WHERE nspname = @schema", pg))
		{
			check.Parameters.AddWithValue("schema", schema);
			if ((long)check.ExecuteScalar() == 0)
			{
				tw.Message(0xAA, 4060, 1, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.", 1);
				tw.Done(0xFD, 0x02, 0, 0);
				return false;
			}
		}
		tw.EnvChange(1, database, "master");
		tw.EnvChange(7, TokenWriter.Collation, Array.Empty<byte>());
		tw.WithLength(0xAD, w =>
		{
			w.Write((byte)1);
			w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			const string program = "Microsoft SQL Server";
			TokenWriter.BVarChar(w, program);
			w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
		});
		tw.EnvChange(4, TdsStream.PacketSize.ToString(), TdsStream.PacketSize.ToString());
		tw.Done(0xFD, 0, 0, 0);
		return true;
	}

	static BinaryReader SkipAllHeaders(byte[] payload)
	{
		var r = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
		r.ReadBytes(r.ReadInt32() - 4);
		return r;
	}

	void Batch(byte[] payload, TokenWriter tw)
	{
		var r = SkipAllHeaders(payload);
		string sql = Encoding.Unicode.GetString(r.ReadBytes(payload.Length - (int)r.BaseStream.Position));
		variables = new Dictionary<string, RpcParameter>();
		RunBatch(sql, tw, 0xFD);
		if (pendingDone == null) pendingDone = (0xFD, 0, 0, 0);
		FlushDone(tw, false);
	}

	void Rpc(byte[] payload, TokenWriter tw)
	{
		var r = SkipAllHeaders(payload);
		ushort nameLength = r.ReadUInt16();
		string procedure = nameLength == 0xFFFF
			? (r.ReadUInt16() == 10 ? "sp_executesql" : throw new NotSupportedException("only sp_executesql is supported by ProcID"))
			: Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
		r.ReadUInt16(); // option flags
		var parameters = new List<RpcParameter>();
		while (r.BaseStream.Position < payload.Length) parameters.Add(RpcParameter.Read(r));
		variables = new Dictionary<string, RpcParameter>();
		bool ok;
		var outputs = new List<(int ordinal, RpcParameter parameter)>();
		if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
		{
			// The second parameter, the list of parameter definitions, is never read, so each
			// value keeps the type it arrived with, whereas SQL Server declares the statement's
			// parameters from that list.
			for (int i = 2; i < parameters.Count; i++)
			{
				variables[parameters[i].Name.TrimStart('@').ToLowerInvariant()] = parameters[i];
				if (parameters[i].Output) outputs.Add((i, parameters[i]));
			}
			// SET options inside the statement hold for this call only.
			var (savedFmtOnly, savedNoBrowseTable) = (fmtOnly, noBrowseTable);
			ok = RunBatch((string)parameters[0].Value, tw, 0xFF);
			(fmtOnly, noBrowseTable) = (savedFmtOnly, savedNoBrowseTable);
		}
		else
		{
			// A stored procedure is a PostgreSQL function with named arguments.
			string name = procedure.Split('.').Last().Trim('[', ']').ToLowerInvariant();
			var arguments = new List<string>();
			foreach (var p in parameters)
			{
				string bare = p.Name.TrimStart('@').ToLowerInvariant();
				variables[bare] = p;
				arguments.Add($"\"{bare}\" => @{bare}");
			}
			var statement = new Statement { Verb = "SELECT", Line = 1 };
			statement.Tokens = TSql.Tokenize($"SELECT * FROM \"{name}\"({string.Join(", ", arguments)})");
			ok = RunSql(statement, tw, 0xFF, procedure);
		}
		FlushDone(tw, true);
		if (!ok) { tw.Done(0xFE, 0x02, 0xE0, 0); return; }
		tw.W.Write((byte)0x79); tw.W.Write(0);
		foreach (var (ordinal, parameter) in outputs)
		{
			tw.W.Write((byte)0xAC); tw.W.Write((ushort)ordinal);
			TokenWriter.BVarChar(tw.W, parameter.Name);
			tw.W.Write((byte)0x01); tw.W.Write(0u); tw.W.Write((ushort)0x01);
			parameter.Column.Nullable = true;
			parameter.Column.WriteTypeInfo(tw.W);
			parameter.Column.WriteValue(tw.W, parameter.Value);
		}
		tw.Done(0xFE, 0, 0xE0, 0);
	}

	void TransactionManager(byte[] payload, TokenWriter tw)
	{
		var r = SkipAllHeaders(payload);
		ushort request = r.ReadUInt16();
		var descriptor = BitConverter.GetBytes(transactionId);
		try
		{
			switch (request)
			{
				case 5:
					byte isolation = r.ReadByte();
					transaction = pg.BeginTransaction(isolation switch
					{
						1 => IsolationLevel.ReadUncommitted, 3 => IsolationLevel.RepeatableRead,
						4 => IsolationLevel.Serializable, 5 => IsolationLevel.RepeatableRead, _ => IsolationLevel.ReadCommitted,
					});
					tw.EnvChange(8, BitConverter.GetBytes(++transactionId), Array.Empty<byte>());
					break;
				case 7:
					transaction?.Commit();
					transaction = null;
					tw.EnvChange(9, Array.Empty<byte>(), descriptor);
					break;
				case 8:
					transaction?.Rollback();
					transaction = null;
					tw.EnvChange(10, Array.Empty<byte>(), descriptor);
					break;
				default: throw new NotSupportedException($"transaction manager request {request}");
			}
			tw.Done(0xFD, 0, 0, 0);
		}
		catch (PostgresException e)
		{
			transaction = null;
			Error(tw, e, 1, "");
			tw.Done(0xFD, 0x02, 0, 0);
		}
	}

	void Done(TokenWriter tw, byte token, ushort status, ushort command, long count)
	{
		FlushDone(tw, true);
		pendingDone = (token, status, command, count);
	}

	/// <summary>Every DONE but a reply's last carries DONE_MORE; one is written only when the next token is known.</summary>
	void FlushDone(TokenWriter tw, bool more)
	{
		if (pendingDone is var (token, status, command, count))
		{
			tw.Done(token, (ushort)(status | (more ? 0x01 : 0)), command, count);
			pendingDone = null;
		}
	}

	/// <summary>Runs a batch's statements until one fails; false when one did.</summary>
	bool RunBatch(string sql, TokenWriter tw, byte doneToken)
	{
		List<Statement> statements;
		try { statements = TSql.Parse(sql); }
		catch (Exception e)
		{
			Fail(tw, doneToken, () => tw.Message(0xAA, 102, 1, 15, "Incorrect syntax: " + e.Message, 1));
			return false;
		}
		foreach (var statement in statements)
			if (!Execute(statement, tw, doneToken)) return false;
		return true;
	}

	bool Execute(Statement s, TokenWriter tw, byte doneToken)
	{
		var words = s.Tokens.Where(t => t.Type != T.Space).ToList();
		switch (s.Verb)
		{
			case "IF":
			{
				object value = Scalar(Select(s, "SELECT ", s.Tokens, ""), tw, doneToken, out bool ok);
				if (!ok) return false;
				var branch = value is true ? s.Then : s.Else;
				return branch == null || Execute(branch, tw, doneToken);
			}
			case "SET":
				// FMTONLY and NO_BROWSETABLE are session flags; other options have no effect.
				if (words.Count >= 3)
				{
					bool on = words[^1].Is("ON");
					if (words[1].Is("FMTONLY")) fmtOnly = on;
					else if (words[1].Is("NO_BROWSETABLE")) noBrowseTable = on;
				}
				return true;
			case "PRINT":
			{
				object value = Scalar(Select(s, "SELECT (", s.Tokens.Skip(1), ")::text"), tw, doneToken, out bool ok);
				if (!ok) return false;
				FlushDone(tw, true);
				tw.Message(0xAB, 0, 1, 0, value as string ?? "", s.Line);
				return true;
			}
			case "CREATE" when words.Count > 2 && words[1].Is("DATABASE"):
				return RunSql(Replace(s, $"CREATE SCHEMA {words[2].Text}"), tw, doneToken);
			// ALTER DATABASE reports success and changes nothing, while SQL Server applies the
			// requested database options.
			case "ALTER" when words.Count > 1 && words[1].Is("DATABASE"):
				return true;
			case "DROP" when words.Count > 2 && words[1].Is("DATABASE"):
				return RunSql(Replace(s, $"DROP SCHEMA {words[2].Text} CASCADE"), tw, doneToken);
			default:
				return RunSql(s, tw, doneToken);
		}
	}

	/// <summary>A SELECT that evaluates an IF's condition or a PRINT's expression.</summary>
	static Statement Select(Statement s, string prefix, IEnumerable<Token> tokens, string suffix)
	{
		var statement = new Statement { Verb = "SELECT", Line = s.Line };
		statement.Tokens.Add(new Token(T.Word, prefix, s.Line));
		statement.Tokens.AddRange(tokens);
		statement.Tokens.Add(new Token(T.Word, suffix, s.Line));
		return statement;
	}

	static Statement Replace(Statement s, string sql)
	{
		var statement = new Statement { Verb = s.Verb, Line = s.Line };
		statement.Tokens.Add(new Token(T.Word, sql, s.Line));
		return statement;
	}

	object Scalar(Statement s, TokenWriter tw, byte doneToken, out bool ok)
	{
		try
		{
			using var command = CreateCommand(s);
			ok = true;
			return command.ExecuteScalar();
		}
		catch (PostgresException e)
		{
			ok = false;
			Fail(tw, doneToken, () => Error(tw, e, s.Line, s.Sql));
			return null;
		}
	}

	NpgsqlCommand CreateCommand(Statement s)
	{
		var command = new NpgsqlCommand(s.Sql, pg, transaction);
		foreach (var name in s.Tokens.Where(t => t.Type == T.Var).Select(t => t.Text.TrimStart('@')).Distinct())
		{
			if (variables.TryGetValue(name, out var variable))
				command.Parameters.Add(new NpgsqlParameter(name, variable.DbType) { Value = variable.Value });
		}
		return command;
	}

	/// <summary>Runs one statement on PostgreSQL and writes its results; false when it failed.</summary>
	bool RunSql(Statement s, TokenWriter tw, byte doneToken, string procedure = null)
	{
		try
		{
			using var command = CreateCommand(s);
			bool isQuery = s.Verb == "SELECT";
			if (fmtOnly)
			{
				// FMTONLY: the columns of a query, run nothing.
				if (isQuery && s.Targets == null)
				{
					using var schemaReader = command.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo);
					WriteColumns(tw, Columns(schemaReader, s));
					Done(tw, doneToken, 0x10, 0xC1, 0);
				}
				return true;
			}
			using var reader = command.ExecuteReader(noBrowseTable ? CommandBehavior.KeyInfo : CommandBehavior.Default);
			bool hadResult = false;
			do
			{
				if (reader.FieldCount == 0) continue;
				if (reader.FieldCount == 1 && reader.GetDataTypeName(0) == "void") { while (reader.Read()) { } continue; }
				var columns = Columns(reader, s);
				hadResult = true;
				long rows = 0;
				if (s.Targets != null)
				{
					// SELECT @a = ...: the variables take the last row's values.
					while (reader.Read())
					{
						rows++;
						for (int i = 0; i < s.Targets.Count; i++) variables[s.Targets[i]].Value = reader.GetValue(i);
					}
					Done(tw, doneToken, 0x10, 0xC1, rows);
					continue;
				}
				WriteColumns(tw, columns);
				var values = new object[reader.FieldCount];
				while (reader.Read())
				{
					rows++;
					reader.GetValues(values);
					tw.W.Write((byte)0xD1);
					for (int i = 0; i < values.Length; i++) columns[i].WriteValue(tw.W, values[i]);
				}
				Done(tw, doneToken, 0x10, 0xC1, rows);
			} while (reader.NextResult());
			if (!hadResult)
			{
				ushort curCmd = s.Verb switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
				if (curCmd != 0) Done(tw, doneToken, 0x10, curCmd, Math.Max(0, reader.RecordsAffected));
				else Done(tw, doneToken, 0, 0, 0);
			}
			return true;
		}
		catch (PostgresException e)
		{
			Fail(tw, doneToken, () =>
			{
				if (procedure != null && e.SqlState == "42883")
					tw.Message(0xAA, 2812, 62, 16, $"Could not find stored procedure '{procedure}'.", 1);
				else
					Error(tw, e, s.Line, s.Sql);
			});
			return false;
		}
	}

	/// <summary>A failed statement: its ERROR token, then a DONE with DONE_ERROR.</summary>
	void Fail(TokenWriter tw, byte doneToken, Action writeError)
	{
		FlushDone(tw, true);
		writeError();
		Done(tw, doneToken, 0x02, 0, 0);
	}

	static List<Column> Columns(NpgsqlDataReader reader, Statement s)
	{
		var columns = reader.GetColumnSchema().Select(Column.From).ToList();
		foreach (var c in columns) { c.Name = s.Spelling(c.Name); c.BaseColumn = s.Spelling(c.BaseColumn); c.BaseTable = s.Spelling(c.BaseTable); }
		return columns;
	}

	void WriteColumns(TokenWriter tw, List<Column> columns)
	{
		FlushDone(tw, true);
		Column.WriteColMetadata(tw, columns);
		if (noBrowseTable) Column.WriteBrowseInfo(tw, columns);
	}

	/// <summary>An ERROR token whose line is the batch line the PostgreSQL error position falls on.</summary>
	static void Error(TokenWriter tw, PostgresException e, int line, string sql)
	{
		if (e.Position > 0 && e.Position <= sql.Length + 1)
			line += sql.Take(e.Position - 1).Count(c => c == '\n');
		// Only these five PostgreSQL SQL states get a SQL Server error number; any other error is
		// reported as 50000 with PostgreSQL's message text, where SQL Server reports its own
		// number and wording.
		int number = e.SqlState switch { "42P01" => 208, "42703" => 207, "23505" => 2627, "23502" => 515, "42601" => 102, _ => 50000 };
		tw.Message(0xAA, number, 1, 16, e.MessageText, line);
	}
}
