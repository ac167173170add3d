// Stand-in for Microsoft SQL Server: TDS 7.4 packets, tokens and types, as Mono's SqlClient speaks them.
using System.Net.Sockets;
using System.Text;
using Npgsql.Schema;
using NpgsqlTypes;

namespace SqlServerStandIn;

/// <summary>Reads whole request messages from packets and writes replies split into packets.</summary>
sealed class TdsStream(NetworkStream stream)
{
	/// <summary>
	/// Replies are always cut into packets of this size, while SQL Server cuts them at the packet
	/// size agreed at login.
	/// </summary>
	public const int PacketSize = 4096;

	/// <summary>Returns false when the client has gone. Reset is the pool's reset bit (0x08) on the first packet.</summary>
	public bool ReadMessage(out byte type, out byte[] payload, out bool reset)
	{
		var message = new MemoryStream();
		var header = new byte[8];
		type = 0; reset = false; payload = null;
		bool first = true;
		while (true)
		{
			if (!ReadExactly(header, 8)) return false;
			if (first) { type = header[0]; reset = (header[1] & 0x08) != 0; first = false; }
			int length = (header[2] << 8) | header[3];
			var body = new byte[length - 8];
			if (!ReadExactly(body, body.Length)) return false;
			message.Write(body);
			if ((header[1] & 0x01) != 0) break;
		}
		payload = message.ToArray();
		return true;
	}

	bool ReadExactly(byte[] buffer, int count)
	{
		int read = 0;
		while (read < count)
		{
			int n = stream.Read(buffer, read, count - read);
			if (n <= 0) return false;
			read += n;
		}
		return true;
	}

	public void WriteMessage(byte type, byte[] payload)
	{
		int offset = 0;
		byte packetId = 1;
		do
		{
			int size = Math.Min(PacketSize - 8, payload.Length - offset);
			bool last = offset + size >= payload.Length;
			var packet = new byte[size + 8];
			packet[0] = type;
			packet[1] = (byte)(last ? 0x01 : 0x00);
			packet[2] = (byte)((size + 8) >> 8);
			packet[3] = (byte)(size + 8);
			// Status, SPID and window bytes other than the end-of-message bit stay zero in this
			// stub, while SQL Server puts the session's SPID into each reply header.
			packet[6] = packetId++;
			Array.Copy(payload, offset, packet, 8, size);
			stream.Write(packet);
			offset += size;
		} while (offset < payload.Length);
		stream.Flush();
	}
}

/// <summary>Builds a reply's token stream.</summary>
sealed class TokenWriter
{
	/// <summary>
	/// Every character column and parameter reply carries this one fixed collation, where SQL
	/// Server sends each column's own collation.
	/// </summary>
	public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
	readonly MemoryStream buffer = new();
	public readonly BinaryWriter W;

	public TokenWriter() { W = new BinaryWriter(buffer, Encoding.Unicode); }
	public byte[] ToArray() => buffer.ToArray();

	/// <summary>B_VARCHAR: a byte count of characters, then UTF-16.</summary>
	public static void BVarChar(BinaryWriter w, string s) { s ??= ""; w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

	/// <summary>A token with a u16 length: the body is written by fill.</summary>
	public void WithLength(byte token, Action<BinaryWriter> fill)
	{
		var body = new TokenWriter();
		fill(body.W);
		var bytes = body.ToArray();
		W.Write(token); W.Write((ushort)bytes.Length); W.Write(bytes);
	}

	public void EnvChange(byte type, byte[] newValue, byte[] oldValue) => WithLength(0xE3, w =>
	{
		w.Write(type);
		w.Write((byte)newValue.Length); w.Write(newValue);
		w.Write((byte)oldValue.Length); w.Write(oldValue);
	});

	public void EnvChange(byte type, string newValue, string oldValue) => WithLength(0xE3, w =>
	{
		w.Write(type);
		BVarChar(w, newValue);
		BVarChar(w, oldValue);
	});

	/// <summary>ERROR (0xAA) or INFO (0xAB).</summary>
	public void Message(byte token, int number, byte state, byte severity, string text, int line) => WithLength(token, w =>
	{
		w.Write(number); w.Write(state); w.Write(severity);
		w.Write((ushort)text.Length); w.Write(Encoding.Unicode.GetBytes(text));
		// Server and procedure names go out empty in this stub, while SQL Server fills in its own
		// server name.
		w.Write((byte)0); // server name
		w.Write((byte)0); // procedure name
		w.Write(line);
	});

	/// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
	public void Done(byte token, ushort status, ushort curCmd, long rowCount)
	{
		W.Write(token); W.Write(status); W.Write(curCmd); W.Write(rowCount);
	}
}

enum Kind { SmallInt, Int, BigInt, Bit, Real, Float, Decimal, NVarChar, NVarCharMax, VarBinaryMax, Guid, DateTime2 }

/// <summary>A result column: its SQL Server type, and for KeyInfo its base table and column.</summary>
sealed class Column
{
	public string Name;
	public Kind Kind;
	public int Length;  // characters for NVarChar
	public byte Precision, Scale;
	public bool Nullable = true, Identity, IsKey, IsExpression;
	public string BaseTable, BaseColumn;

	public static Column From(NpgsqlDbColumn c)
	{
		var column = new Column { Name = c.ColumnName, Nullable = c.AllowDBNull != false, Identity = c.IsAutoIncrement == true, IsKey = c.IsKey == true };
		if (c.BaseTableName != null && c.BaseColumnName != null)
		{
			column.BaseTable = c.BaseTableName; column.BaseColumn = c.BaseColumnName;
		}
		else column.IsExpression = true;
		string type = c.DataTypeName ?? "text";
		int paren = type.IndexOf('(');
		if (paren > 0) type = type.Substring(0, paren);
		switch (type)
		{
			case "smallint": column.Kind = Kind.SmallInt; break;
			case "integer": column.Kind = Kind.Int; break;
			case "bigint": column.Kind = Kind.BigInt; break;
			case "boolean": column.Kind = Kind.Bit; break;
			case "real": column.Kind = Kind.Real; break;
			case "double precision": column.Kind = Kind.Float; break;
			case "numeric":
				column.Kind = Kind.Decimal;
				// numeric without a precision of its own gets decimal(38,10).
				bool declared = c.NumericPrecision is > 0;
				column.Precision = (byte)(declared ? Math.Min(38, c.NumericPrecision.Value) : 38);
				column.Scale = (byte)(declared ? c.NumericScale ?? 0 : 10);
				break;
			case "character varying":
			case "character":
				int size = c.ColumnSize ?? -1;
				if (size > 0 && size <= 4000) { column.Kind = Kind.NVarChar; column.Length = size; }
				else column.Kind = Kind.NVarCharMax;
				break;
			case "bytea": column.Kind = Kind.VarBinaryMax; break;
			case "uuid": column.Kind = Kind.Guid; break;
			// Dates and both timestamp kinds all go out as datetime2 with scale 7, so a date value
			// reaches the client with a midnight time and an offset value loses its offset; SQL
			// Server would describe such columns as date or datetimeoffset.
			case "timestamp without time zone":
			case "timestamp with time zone":
			case "date": column.Kind = Kind.DateTime2; break;
			default: column.Kind = Kind.NVarCharMax; break;
		}
		return column;
	}

	bool IsFixed => !Nullable && Kind is Kind.SmallInt or Kind.Int or Kind.BigInt or Kind.Bit or Kind.Real or Kind.Float;

	public void WriteTypeInfo(BinaryWriter w)
	{
		switch (Kind)
		{
			case Kind.SmallInt: if (IsFixed) w.Write((byte)0x34); else { w.Write((byte)0x26); w.Write((byte)2); } break;
			case Kind.Int: if (IsFixed) w.Write((byte)0x38); else { w.Write((byte)0x26); w.Write((byte)4); } break;
			case Kind.BigInt: if (IsFixed) w.Write((byte)0x7F); else { w.Write((byte)0x26); w.Write((byte)8); } break;
			case Kind.Bit: if (IsFixed) w.Write((byte)0x32); else { w.Write((byte)0x68); w.Write((byte)1); } break;
			case Kind.Real: if (IsFixed) w.Write((byte)0x3B); else { w.Write((byte)0x6D); w.Write((byte)4); } break;
			case Kind.Float: if (IsFixed) w.Write((byte)0x3E); else { w.Write((byte)0x6D); w.Write((byte)8); } break;
			case Kind.Decimal: w.Write((byte)0x6A); w.Write(DecimalLength(Precision)); w.Write(Precision); w.Write(Scale); break;
			case Kind.NVarChar: w.Write((byte)0xE7); w.Write((ushort)(Length * 2)); w.Write(TokenWriter.Collation); break;
			case Kind.NVarCharMax: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(TokenWriter.Collation); break;
			case Kind.VarBinaryMax: w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
			case Kind.Guid: w.Write((byte)0x24); w.Write((byte)16); break;
			case Kind.DateTime2: w.Write((byte)0x2A); w.Write((byte)7); break;
		}
	}

	static byte DecimalLength(byte precision) => (byte)(precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17);

	public void WriteValue(BinaryWriter w, object value)
	{
		if (value is DBNull) value = null;
		// The fixed-size kinds: a length byte (0 for null) unless the column goes in the fixed form.
		int size = Kind switch { Kind.SmallInt => 2, Kind.Int => 4, Kind.BigInt => 8, Kind.Bit => 1, Kind.Real => 4, Kind.Float => 8, _ => 0 };
		if (size > 0 && !IsFixed) { if (value == null) { w.Write((byte)0); return; } w.Write((byte)size); }
		switch (Kind)
		{
			case Kind.SmallInt: w.Write(Convert.ToInt16(value)); return;
			case Kind.Int: w.Write(Convert.ToInt32(value)); return;
			case Kind.BigInt: w.Write(Convert.ToInt64(value)); return;
			case Kind.Bit: w.Write((byte)(Convert.ToBoolean(value) ? 1 : 0)); return;
			case Kind.Real: w.Write(Convert.ToSingle(value)); return;
			case Kind.Float: w.Write(Convert.ToDouble(value)); return;
			case Kind.Decimal:
			{
				if (value == null) { w.Write((byte)0); return; }
				decimal d = Math.Round(Convert.ToDecimal(value), Scale);
				var integer = System.Numerics.BigInteger.Abs(new System.Numerics.BigInteger(d * (decimal)Math.Pow(10, Scale)));
				int length = DecimalLength(Precision);
				w.Write((byte)length);
				w.Write((byte)(d < 0 ? 0 : 1));
				var bytes = new byte[length - 1];
				var raw = integer.ToByteArray();
				Array.Copy(raw, bytes, Math.Min(raw.Length, bytes.Length));
				w.Write(bytes);
				return;
			}
			case Kind.NVarChar:
				if (value == null) { w.Write((ushort)0xFFFF); return; }
				var text = Encoding.Unicode.GetBytes(Convert.ToString(value));
				w.Write((ushort)text.Length); w.Write(text);
				return;
			case Kind.NVarCharMax:
				WritePlp(w, value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));
				return;
			case Kind.VarBinaryMax:
				WritePlp(w, (byte[])value);
				return;
			case Kind.Guid:
				if (value == null) { w.Write((byte)0); return; }
				w.Write((byte)16); w.Write(((Guid)value).ToByteArray());
				return;
			case Kind.DateTime2:
			{
				if (value == null) { w.Write((byte)0); return; }
				var t = value is DateTimeOffset o ? o.UtcDateTime : Convert.ToDateTime(value);
				w.Write((byte)8);
				long ticks = t.TimeOfDay.Ticks;
				w.Write((uint)ticks); w.Write((byte)(ticks >> 32));
				int days = (int)(t.Date - DateTime.MinValue).TotalDays;
				w.Write((byte)days); w.Write((byte)(days >> 8)); w.Write((byte)(days >> 16));
				return;
			}
		}
	}

	static void WritePlp(BinaryWriter w, byte[] data)
	{
		if (data == null) { w.Write(ulong.MaxValue); return; }
		w.Write((ulong)data.Length);
		if (data.Length > 0) { w.Write((uint)data.Length); w.Write(data); }
		w.Write(0u);
	}

	public static void WriteColMetadata(TokenWriter tw, IList<Column> columns)
	{
		var w = tw.W;
		w.Write((byte)0x81); w.Write((ushort)columns.Count);
		foreach (var c in columns)
		{
			w.Write(0u);
			ushort flags = (ushort)((c.Nullable ? 0x01 : 0) | (c.IsExpression ? 0 : 0x08) | (c.Identity ? 0x10 : 0));
			w.Write(flags);
			c.WriteTypeInfo(w);
			TokenWriter.BVarChar(w, c.Name);
		}
	}

	/// <summary>TABNAME and COLINFO for KeyInfo (NO_BROWSETABLE ON).</summary>
	public static void WriteBrowseInfo(TokenWriter tw, IList<Column> columns)
	{
		var tables = columns.Where(c => c.BaseTable != null).Select(c => c.BaseTable).Distinct().ToList();
		tw.WithLength(0xA4, w =>
		{
			foreach (var t in tables)
			{
				w.Write((byte)1); w.Write((ushort)t.Length); w.Write(Encoding.Unicode.GetBytes(t));
			}
		});
		tw.WithLength(0xA5, w =>
		{
			for (int i = 0; i < columns.Count; i++)
			{
				var c = columns[i];
				w.Write((byte)(i + 1));
				w.Write((byte)(c.BaseTable == null ? 0 : tables.IndexOf(c.BaseTable) + 1));
				bool renamed = c.BaseColumn != null && c.BaseColumn != c.Name;
				w.Write((byte)((c.IsKey ? 0x08 : 0) | (c.IsExpression ? 0x04 : 0) | (renamed ? 0x20 : 0)));
				if (renamed) TokenWriter.BVarChar(w, c.BaseColumn);
			}
		});
	}
}

/// <summary>A parameter of an RPC request, decoded from its TYPE_INFO and value.</summary>
sealed class RpcParameter
{
	public string Name;
	public bool Output;
	public object Value;  // DBNull for null
	public Column Column;  // how an output value goes back
	public NpgsqlDbType DbType => Column.Kind switch
	{
		Kind.SmallInt => NpgsqlDbType.Smallint, Kind.Int => NpgsqlDbType.Integer, Kind.BigInt => NpgsqlDbType.Bigint,
		Kind.Bit => NpgsqlDbType.Boolean, Kind.Real => NpgsqlDbType.Real, Kind.Float => NpgsqlDbType.Double,
		Kind.Decimal => NpgsqlDbType.Numeric, Kind.VarBinaryMax => NpgsqlDbType.Bytea, Kind.Guid => NpgsqlDbType.Uuid,
		Kind.DateTime2 => NpgsqlDbType.Timestamp, _ => NpgsqlDbType.Text,
	};

	public static RpcParameter Read(BinaryReader r)
	{
		var p = new RpcParameter();
		int nameLength = r.ReadByte();
		p.Name = Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
		p.Output = (r.ReadByte() & 0x01) != 0;
		byte type = r.ReadByte();
		object v;
		var column = new Column { Name = p.Name };
		switch (type)
		{
			case 0x30: v = (short)r.ReadByte(); column.Kind = Kind.SmallInt; break;
			case 0x34: v = r.ReadInt16(); column.Kind = Kind.SmallInt; break;
			case 0x38: v = r.ReadInt32(); column.Kind = Kind.Int; break;
			case 0x7F: v = r.ReadInt64(); column.Kind = Kind.BigInt; break;
			case 0x32: v = r.ReadByte() != 0; column.Kind = Kind.Bit; break;
			case 0x3B: v = r.ReadSingle(); column.Kind = Kind.Real; break;
			case 0x3E: v = r.ReadDouble(); column.Kind = Kind.Float; break;
			case 0x26: // INTN
			{
				int max = r.ReadByte(); int len = r.ReadByte();
				column.Kind = max switch { 1 or 2 => Kind.SmallInt, 4 => Kind.Int, _ => Kind.BigInt };
				v = len switch { 0 => null, 1 => (short)r.ReadByte(), 2 => r.ReadInt16(), 4 => r.ReadInt32(), _ => (object)r.ReadInt64() };
				break;
			}
			case 0x68: // BITN
			{
				r.ReadByte(); int len = r.ReadByte();
				v = len == 0 ? null : r.ReadByte() != 0; column.Kind = Kind.Bit;
				break;
			}
			case 0x6D: // FLTN
			{
				int max = r.ReadByte(); int len = r.ReadByte();
				column.Kind = max == 4 ? Kind.Real : Kind.Float;
				v = len == 0 ? null : len == 4 ? r.ReadSingle() : (object)r.ReadDouble();
				break;
			}
			case 0x6E: // MONEYN
			{
				r.ReadByte(); int len = r.ReadByte();
				column.Kind = Kind.Decimal; column.Precision = 19; column.Scale = 4;
				if (len == 0) v = null;
				else if (len == 4) v = r.ReadInt32() / 10000m;
				else { long high = r.ReadInt32(); long low = r.ReadUInt32(); v = ((high << 32) | low) / 10000m; }
				break;
			}
			case 0x6A: case 0x6C: // DECIMALN, NUMERICN
			{
				r.ReadByte(); byte precision = r.ReadByte(); byte scale = r.ReadByte(); int len = r.ReadByte();
				column.Kind = Kind.Decimal; column.Precision = precision; column.Scale = scale;
				if (len == 0) { v = null; break; }
				bool positive = r.ReadByte() == 1;
				var raw = r.ReadBytes(len - 1);
				var integer = new System.Numerics.BigInteger(raw.Concat(new byte[] { 0 }).ToArray());
				decimal d = (decimal)integer / (decimal)Math.Pow(10, scale);
				v = positive ? d : -d;
				break;
			}
			case 0x6F: // DATETIMN
			{
				r.ReadByte(); int len = r.ReadByte();
				column.Kind = Kind.DateTime2;
				if (len == 0) v = null;
				else if (len == 4) { int days = r.ReadUInt16(); int minutes = r.ReadUInt16(); v = new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes); }
				else { int days = r.ReadInt32(); uint ticks = r.ReadUInt32(); v = new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * 10000000.0 / 300)); }
				break;
			}
			case 0x28: // DATEN
			{
				int len = r.ReadByte();
				column.Kind = Kind.DateTime2;
				v = len == 0 ? null : DateTime.MinValue.AddDays(ReadUInt24(r));
				break;
			}
			case 0x2A: case 0x2B: // DATETIME2N, DATETIMEOFFSETN
			{
				byte scale = r.ReadByte(); int len = r.ReadByte();
				column.Kind = Kind.DateTime2;
				if (len == 0) { v = null; break; }
				int timeLength = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
				var timeBytes = r.ReadBytes(timeLength).Concat(new byte[8]).ToArray();
				long time = BitConverter.ToInt64(timeBytes, 0);
				for (int i = scale; i < 7; i++) time *= 10;
				var t = DateTime.MinValue.AddDays(ReadUInt24(r)).AddTicks(time);
				if (type == 0x2B) { short offset = r.ReadInt16(); t = t.AddMinutes(offset); }
				v = t;
				break;
			}
			case 0x24: // GUIDN
			{
				r.ReadByte(); int len = r.ReadByte();
				column.Kind = Kind.Guid;
				v = len == 0 ? null : new Guid(r.ReadBytes(16));
				break;
			}
			case 0xE7: case 0xEF: case 0xA7: case 0xAF: // NVARCHAR, NCHAR, VARCHAR, CHAR
			{
				bool unicode = type is 0xE7 or 0xEF;
				ushort max = r.ReadUInt16(); r.ReadBytes(5);
				column.Kind = max == 0xFFFF || max > 8000 ? Kind.NVarCharMax : Kind.NVarChar;
				column.Length = unicode ? max / 2 : max;
				var bytes = max == 0xFFFF ? ReadPlp(r) : ReadUShortLength(r);
				v = bytes == null ? null : unicode ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
				break;
			}
			case 0xA5: case 0xAD: // BIGVARBINARY, BIGBINARY
			{
				ushort max = r.ReadUInt16();
				column.Kind = Kind.VarBinaryMax;
				v = max == 0xFFFF ? ReadPlp(r) : ReadUShortLength(r);
				break;
			}
			case 0x22: case 0x23: case 0x63: // IMAGE, TEXT, NTEXT
			{
				r.ReadInt32();
				if (type != 0x22) r.ReadBytes(5);
				int len = r.ReadInt32();
				var bytes = len < 0 ? null : r.ReadBytes(len);
				if (type == 0x22) { column.Kind = Kind.VarBinaryMax; v = bytes; }
				else { column.Kind = Kind.NVarCharMax; v = bytes == null ? null : type == 0x63 ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes); }
				break;
			}
			default:
				// Parameter types missing from this switch, such as time, xml, sql_variant or
				// table-valued parameters, end the request with an exception here, while SQL
				// Server accepts them.
				throw new NotSupportedException($"TDS type 0x{type:X2} is not supported by the stand-in");
		}
		p.Value = v ?? DBNull.Value;
		p.Column = column;
		return p;
	}

	static int ReadUInt24(BinaryReader r) => r.ReadByte() | (r.ReadByte() << 8) | (r.ReadByte() << 16);

	static byte[] ReadUShortLength(BinaryReader r)
	{
		ushort len = r.ReadUInt16();
		return len == 0xFFFF ? null : r.ReadBytes(len);
	}

	static byte[] ReadPlp(BinaryReader r)
	{
		ulong total = r.ReadUInt64();
		if (total == ulong.MaxValue) return null;
		var data = new MemoryStream();
		while (true)
		{
			uint chunk = r.ReadUInt32();
			if (chunk == 0) break;
			data.Write(r.ReadBytes((int)chunk));
		}
		return data.ToArray();
	}
}
