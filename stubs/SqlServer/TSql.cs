// Stand-in for Microsoft SQL Server: turns T-SQL into PostgreSQL statements (README: The SQL Server stand-in).
using System.Text;

namespace SqlServerStandIn;

enum T { Space, Word, Name, String, Number, Var, Symbol }

/// <summary>A token; Line is the batch line (1-based) it starts on.</summary>
sealed record Token(T Type, string Text, int Line, string Original = null)
{
	public bool Is(string word) => (Type == T.Word || Type == T.Name) && string.Equals(Bare, word, StringComparison.OrdinalIgnoreCase);
	public bool IsSym(string s) => Type == T.Symbol && Text == s;
	/// <summary>A name without its quotes.</summary>
	public string Bare => Type == T.Name ? Text.Substring(1, Text.Length - 2) : Text;
}

/// <summary>One statement of a batch, in PostgreSQL, with what the session must do for it.</summary>
sealed class Statement
{
	public string Verb = "";           // first word, upper case: SELECT, INSERT, SET, IF, PRINT, ...
	public List<Token> Tokens = new(); // translated tokens
	public int Line;
	public List<string> Targets;       // SELECT @a = ...: the assigned variables
	public Statement Then, Else;       // IF
	public string Sql => string.Concat(Tokens.Select(t => t.Text));

	/// <summary>
	/// PostgreSQL folds names to lower case; a result column gets back the spelling the statement
	/// gave it, or else the one its table was created with.
	/// </summary>
	public string Spelling(string name)
	{
		if (name == null) return null;
		var written = Tokens.LastOrDefault(t => t.Original != null && string.Equals(t.Original, name, StringComparison.OrdinalIgnoreCase));
		return written?.Original ?? (TSql.CreatedSpellings.TryGetValue(name.ToLowerInvariant(), out var created) ? created : name);
	}
}

static class TSql
{
	public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> CreatedSpellings = new();
	static readonly string[] StatementStarts = { "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "PRINT", "IF", "SET" };
	/// <summary>
	/// tinyint becomes smallint, which also stores negative numbers and values above 255 that SQL
	/// Server's tinyint rejects, and datetime becomes timestamp, which keeps microseconds where SQL
	/// Server's datetime rounds to steps of about three milliseconds.
	/// </summary>
	static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
	{
		["nvarchar"] = "varchar", ["varchar"] = "varchar", ["nchar"] = "char", ["ntext"] = "text",
		["uniqueidentifier"] = "uuid", ["datetime"] = "timestamp", ["datetime2"] = "timestamp", ["smalldatetime"] = "timestamp",
		["bit"] = "boolean", ["image"] = "bytea", ["varbinary"] = "bytea", ["binary"] = "bytea", ["tinyint"] = "smallint",
		["money"] = "numeric(19,4)",
	};
	static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
	{ "SELECT", "WHERE", "BY", "AND", "OR", "ON", "SET", "FROM", "JOIN", "NOT", "IS", "IN", "THEN", "ELSE", "WHEN", "DISTINCT", "TOP", "VALUES", "INTO", "TABLE" };
	/// <summary>
	/// These words are removed from every statement, so CLUSTERED and NONCLUSTERED choose no index
	/// kind and ROWGUIDCOL marks no column, while SQL Server uses them for both.
	/// </summary>
	static readonly HashSet<string> Dropped = new(StringComparer.OrdinalIgnoreCase) { "ROWGUIDCOL", "CLUSTERED", "NONCLUSTERED" };

	public static List<Token> Tokenize(string sql)
	{
		var tokens = new List<Token>();
		int i = 0, line = 1;
		while (i < sql.Length)
		{
			char c = sql[i];
			int start = i;
			T type;
			if (char.IsWhiteSpace(c))
			{
				while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
				type = T.Space;
			}
			else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
			{
				while (i < sql.Length && sql[i] != '\n') i++;
				type = T.Space;
			}
			else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
			{
				int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
				i = end < 0 ? sql.Length : end + 2;
				type = T.Space;
			}
			else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
			{
				if (c != '\'') { i++; start = i; }
				i++;
				while (i < sql.Length)
				{
					if (sql[i] == '\'') { if (i + 1 < sql.Length && sql[i + 1] == '\'') i += 2; else { i++; break; } }
					else i++;
				}
				type = T.String;
			}
			else if (c == '[' || c == '"')
			{
				char close = c == '[' ? ']' : '"';
				var name = new StringBuilder();
				i++;
				while (i < sql.Length)
				{
					if (sql[i] == close) { if (i + 1 < sql.Length && sql[i + 1] == close) { name.Append(close); i += 2; } else { i++; break; } }
					else name.Append(sql[i++]);
				}
				tokens.Add(new Token(T.Name, "\"" + name.ToString().ToLowerInvariant().Replace("\"", "\"\"") + "\"", line, name.ToString()));
				line += Count(sql, start, i);
				continue;
			}
			else if (c == '0' && i + 1 < sql.Length && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
			{
				i += 2;
				while (i < sql.Length && Uri.IsHexDigit(sql[i])) i++;
				tokens.Add(new Token(T.Number, "'\\x" + sql.Substring(start + 2, i - start - 2).ToLowerInvariant() + "'::bytea", line));
				continue;
			}
			else if (char.IsDigit(c) || (c == '.' && i + 1 < sql.Length && char.IsDigit(sql[i + 1])))
			{
				while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
				type = T.Number;
			}
			else if (c == '@')
			{
				i++;
				while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@')) i++;
				tokens.Add(new Token(T.Var, sql.Substring(start, i - start).ToLowerInvariant(), line));
				continue;
			}
			else if (char.IsLetter(c) || c == '_' || c == '#')
			{
				while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '$')) i++;
				type = T.Word;
			}
			else
			{
				i++;
				if (i < sql.Length && (sql.Substring(start, 2) is "<>" or ">=" or "<=" or "!=" or "::" or "=>")) i++;
				type = T.Symbol;
			}
			string text = sql.Substring(start, i - start);
			tokens.Add(new Token(type, text, line, type == T.Word ? text : null));
			line += Count(sql, start, i);
		}
		return tokens;
	}

	static int Count(string s, int from, int to)
	{
		int n = 0;
		for (int k = from; k < to; k++) if (s[k] == '\n') n++;
		return n;
	}

	static int NextSignificant(List<Token> tokens, int i)
	{
		while (i < tokens.Count && tokens[i].Type == T.Space) i++;
		return i;
	}

	static int PreviousSignificant(List<Token> tokens, int i)
	{
		while (i >= 0 && tokens[i].Type == T.Space) i--;
		return i;
	}

	/// <summary>Names, types, 0x literals, count(*), LIKE, and ORDER BY's NULLs, which sort lowest as on SQL Server.</summary>
	public static List<Token> Rewrite(List<Token> input)
	{
		var output = new List<Token>();
		for (int i = 0; i < input.Count; i++)
		{
			var t = input[i];
			int next = NextSignificant(input, i + 1);
			Token nextToken = next < input.Count ? input[next] : null;
			// dbo. and db..t
			if (t.Is("dbo") && nextToken != null && nextToken.IsSym(".")) { i = next; continue; }
			if (t.IsSym(".") && nextToken != null && nextToken.IsSym(".")) continue;
			if (t.Type == T.Word && Dropped.Contains(t.Text)) continue;
			if (t.Is("ON") && nextToken != null && nextToken.Is("PRIMARY") && nextToken.Type == T.Name) { i = next; continue; }
			if ((t.Is("PRIMARY") && t.Type == T.Word) || t.Is("UNIQUE"))
			{
				// Drop ASC/DESC inside the key's column list.
				int open = i + 1;
				while (open < input.Count && !input[open].IsSym("(") && (input[open].Type == T.Space || input[open].Is("KEY") || Dropped.Contains(input[open].Text))) open++;
				if (open < input.Count && input[open].IsSym("("))
				{
					int close = open;
					while (close < input.Count && !input[close].IsSym(")")) close++;
					for (int k = open; k < close && k < input.Count; k++)
						if (input[k].Is("ASC") || input[k].Is("DESC")) input[k] = input[k] with { Type = T.Space, Text = "" };
				}
			}
			if ((t.Type == T.Word || t.Type == T.Name) && Types.TryGetValue(t.Bare, out var pgType) && IsTypePosition(output, nextToken))
			{
				// (max) and the lengths of binary types and datetime2 go; (n)varchar(max) becomes text.
				if (nextToken != null && nextToken.IsSym("("))
				{
					int close = next;
					while (close < input.Count && !input[close].IsSym(")")) close++;
					bool max = input.Skip(next).Take(close - next).Any(x => x.Is("max"));
					// Binary columns lose their declared length, so a varbinary(16) column takes
					// longer values that SQL Server rejects as too long.
					if (max || pgType == "bytea" || pgType == "timestamp")
					{
						output.Add(new Token(T.Word, max && pgType != "bytea" ? "text" : pgType, t.Line));
						i = close;
						continue;
					}
				}
				output.Add(new Token(T.Word, pgType, t.Line));
				continue;
			}
			if (t.Is("count") && t.Type == T.Word && nextToken != null && nextToken.IsSym("("))
			{
				int star = NextSignificant(input, next + 1);
				int close = star < input.Count ? NextSignificant(input, star + 1) : input.Count;
				if (star < input.Count && input[star].IsSym("*") && close < input.Count && input[close].IsSym(")"))
				{
					output.Add(new Token(T.Word, "CAST(count(*) AS int)", t.Line));
					i = close;
					continue;
				}
			}
			// LIKE is always made case-insensitive, whereas SQL Server's LIKE follows the
			// collation and matches case under a case-sensitive one.
			if (t.Is("LIKE") && t.Type == T.Word) { output.Add(t with { Text = "ILIKE" }); continue; }
			if ((t.Is("ASC") || t.Is("DESC")) && t.Type == T.Word) { output.Add(t with { Text = t.Is("ASC") ? "ASC NULLS FIRST" : "DESC NULLS LAST" }); continue; }
			output.Add(t);
		}
		return output;
	}

	static bool IsTypePosition(List<Token> output, Token next)
	{
		if (next != null && next.IsSym(".")) return false;
		int previous = PreviousSignificant(output, output.Count - 1);
		if (previous < 0) return false;
		var p = output[previous];
		if (p.IsSym(".")) return false;
		if (p.Is("AS")) return true;
		return p.Type == T.Var || p.Type == T.Name || (p.Type == T.Word && !Keywords.Contains(p.Text));
	}

	static readonly System.Text.RegularExpressions.Regex TextPointer = new(
		@"SELECT\s+@\w+\s*=\s*TEXTPTR\s*\(\s*(?<column>.+?)\s*\)\s+FROM\s+(?<table>.+?)\s+WHERE\s+(?<where>.+?)\s+(?<verb>READTEXT|UPDATETEXT)\s+\S+\s+@\w+\s+(?<offset>@\w+)\s+(?<size>@\w+)(\s+(?<data>@\w+))?\s*$",
		System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);

	/// <summary>
	/// The TEXTPTR batches of READTEXT and UPDATETEXT become a substring and an overlay of the column
	/// (an UPDATETEXT's null offset inserts at the end, its null size deletes to the end).
	/// The batch that KILLs a database's sessions ends the PostgreSQL backends of that catalog.
	/// </summary>
	public static string SpecialBatch(string sql)
	{
		if (sql.Contains("sysprocesses", StringComparison.OrdinalIgnoreCase) && sql.Contains("KILL", StringComparison.OrdinalIgnoreCase))
			return "SELECT count(pg_terminate_backend(pid)) FROM pg_stat_activity WHERE application_name = lower(@DbName) AND pid <> pg_backend_pid()";
		var m = TextPointer.Match(sql);
		if (!m.Success) return sql;
		string column = m.Groups["column"].Value, table = m.Groups["table"].Value, where = m.Groups["where"].Value;
		string offset = m.Groups["offset"].Value, size = m.Groups["size"].Value;
		if (m.Groups["verb"].Value.Equals("READTEXT", StringComparison.OrdinalIgnoreCase))
			return $"SELECT substring({column} from {offset} + 1 for {size}) FROM {table} WHERE {where}";
		string start = $"coalesce({offset}, octet_length({column}))";
		return $"UPDATE {table} SET {column} = overlay({column} placing {m.Groups["data"].Value} from {start} + 1 " +
			$"for coalesce({size}, octet_length({column}) - {start})) WHERE {where}";
	}

	/// <summary>Splits a batch into statements, with IF/ELSE, TOP and assignments.</summary>
	public static List<Statement> Parse(string sql)
	{
		var tokens = Rewrite(Tokenize(SpecialBatch(sql)));
		var statements = new List<Statement>();
		int i = 0;
		while (true)
		{
			var statement = ParseStatement(tokens, ref i);
			if (statement == null) break;
			statements.Add(statement);
		}
		return statements;
	}

	static Statement ParseStatement(List<Token> tokens, ref int i)
	{
		while (i < tokens.Count && (tokens[i].Type == T.Space || tokens[i].IsSym(";"))) i++;
		if (i >= tokens.Count) return null;
		var statement = new Statement { Line = tokens[i].Line, Verb = tokens[i].Type == T.Word ? tokens[i].Text.ToUpperInvariant() : "" };
		if (statement.Verb == "IF")
		{
			int start = i++;
			int depth = 0;
			// The condition runs to the end of its parenthesised EXISTS (or to the end of the line).
			for (; i < tokens.Count; i++)
			{
				if (tokens[i].IsSym("(")) depth++;
				else if (tokens[i].IsSym(")")) { depth--; if (depth == 0) { i++; break; } }
				else if (depth == 0 && tokens[i].Type == T.Space && tokens[i].Text.Contains('\n') && i > start + 2) break;
			}
			statement.Tokens = tokens.GetRange(start + 1, i - start - 1);
			statement.Then = ParseStatement(tokens, ref i);
			int next = NextSignificant(tokens, i);
			if (next < tokens.Count && tokens[next].Is("ELSE"))
			{
				i = next + 1;
				statement.Else = ParseStatement(tokens, ref i);
			}
			return statement;
		}
		int first = i;
		int level = 0;
		bool updateWithoutSet = statement.Verb == "UPDATE";
		for (i++; i < tokens.Count; i++)
		{
			var t = tokens[i];
			if (t.IsSym("(")) level++;
			else if (t.IsSym(")")) level--;
			else if (level == 0 && t.IsSym(";")) break;
			else if (level == 0 && t.Is("ELSE") && t.Type == T.Word) break;
			else if (level == 0 && t.Is("SET") && IsOption(tokens, i)) break; // KeyInfo's suffix follows the text on its line
			else if (level == 0 && t.Type == T.Space && t.Text.Contains('\n'))
			{
				int next = NextSignificant(tokens, i);
				// SELECT is not in StatementStarts, so two queries such as SELECT 1 and SELECT 2
				// on separate lines without a semicolon stay one statement here, where SQL Server
				// runs them as two.
				if (next < tokens.Count && tokens[next].Type == T.Word && StatementStarts.Contains(tokens[next].Text.ToUpperInvariant()))
				{
					if (!(updateWithoutSet && tokens[next].Is("SET"))) break;
				}
			}
			if (level == 0 && t.Is("SET") && t.Type == T.Word) updateWithoutSet = false;
		}
		statement.Tokens = tokens.GetRange(first, i - first);
		if (statement.Verb is "CREATE" or "ALTER")
			foreach (var t in statement.Tokens.Where(t => t.Original != null)) CreatedSpellings[t.Original.ToLowerInvariant()] = t.Original;
		ApplyTop(statement.Tokens);
		FindTargets(statement);
		return statement;
	}

	static bool IsOption(List<Token> tokens, int set)
	{
		int next = NextSignificant(tokens, set + 1);
		return next < tokens.Count && (tokens[next].Is("FMTONLY") || tokens[next].Is("NO_BROWSETABLE"));
	}

	/// <summary>
	/// SELECT [DISTINCT] TOP n ... becomes SELECT [DISTINCT] ... LIMIT n at the same depth. As on SQL
	/// Server, a subquery may have an ORDER BY only with a TOP.
	/// </summary>
	static void ApplyTop(List<Token> tokens)
	{
		var pending = new Dictionary<int, string>();
		var subqueries = new HashSet<int>();
		int depth = 0;
		for (int i = 0; i < tokens.Count; i++)
		{
			var t = tokens[i];
			if (t.IsSym("(")) { depth++; if (NextSignificant(tokens, i + 1) is var n && n < tokens.Count && tokens[n].Is("SELECT")) subqueries.Add(depth); }
			else if (t.IsSym(")"))
			{
				if (pending.Remove(depth, out var limit)) { tokens.Insert(i, new Token(T.Word, " LIMIT " + limit + " ", t.Line)); i++; }
				subqueries.Remove(depth);
				depth--;
			}
			else if (t.Is("ORDER") && t.Type == T.Word && subqueries.Contains(depth) && !pending.ContainsKey(depth))
				throw new FormatException("The ORDER BY clause is invalid in subqueries unless TOP is also specified.");
			else if (t.Is("TOP") && t.Type == T.Word)
			{
				int previous = PreviousSignificant(tokens, i - 1);
				// Only a TOP right after SELECT or DISTINCT becomes LIMIT; a TOP in UPDATE, DELETE
				// or INSERT stays in the text, which PostgreSQL does not accept, while SQL Server
				// supports it there.
				if (previous >= 0 && (tokens[previous].Is("SELECT") || tokens[previous].Is("DISTINCT")))
				{
					int n = NextSignificant(tokens, i + 1);
					int end = n;
					string value;
					if (tokens[n].IsSym("(")) { end = n; while (!tokens[end].IsSym(")")) end++; value = string.Concat(tokens.Skip(n).Take(end - n + 1).Select(x => x.Text)); }
					else value = tokens[n].Text;
					pending[depth] = value;
					tokens.RemoveRange(i, end - i + 1);
					i--;
				}
			}
		}
		if (pending.Remove(0, out var last)) tokens.Add(new Token(T.Word, " LIMIT " + last, 0));
	}

	/// <summary>SELECT @a = x, @b = y ... becomes SELECT x AS "a", y AS "b" ...</summary>
	static void FindTargets(Statement statement)
	{
		var tokens = statement.Tokens;
		int first = NextSignificant(tokens, 1);
		if (first + 1 >= tokens.Count || tokens[first].Type != T.Var) return;
		int eq = NextSignificant(tokens, first + 1);
		if (eq >= tokens.Count || !tokens[eq].IsSym("=")) return;
		if (statement.Verb != "SELECT") return;
		statement.Targets = new List<string>();
		var output = new List<Token> { new Token(T.Word, "SELECT", tokens[0].Line) };
		int depth = 0;
		string target = null;
		for (int i = 1; i < tokens.Count; i++)
		{
			var t = tokens[i];
			if (depth == 0 && target == null && t.Type == T.Var)
			{
				int e = NextSignificant(tokens, i + 1);
				if (e < tokens.Count && tokens[e].IsSym("=")) { target = t.Text.TrimStart('@'); statement.Targets.Add(target); i = e; continue; }
			}
			if (t.IsSym("(")) depth++;
			else if (t.IsSym(")")) depth--;
			bool ends = depth == 0 && (t.IsSym(",") || t.Is("FROM") || t.Is("WHERE"));
			if (ends && target != null) { output.Add(new Token(T.Word, " AS \"" + target + "\" ", t.Line)); target = null; }
			output.Add(t);
		}
		if (target != null) output.Add(new Token(T.Word, " AS \"" + target + "\"", 0));
		statement.Tokens = output;
	}
}
