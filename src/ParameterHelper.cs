/*
 * Copies library Parameter values into provider DbParameter objects before a command runs and
 * copies output values back afterward. When no DbType is given, it chooses one from the value's
 * runtime type.
 */
#region Using Directives

using System;
using System.Data;
using System.Data.Common;

#endregion

namespace Velletec.Library.DataAccess {
	internal class ParameterHelper {
		internal static void FillParameter(DbParameter dbParameter, Parameter parameter) {
			dbParameter.ParameterName = parameter.Name;
			object parameterValue = parameter.Value;
			// A null value is sent as DBNull, which carries no type, so a null parameter must have
			// an explicit DbType or the method throws.
			dbParameter.Value = (parameterValue != null) ? parameterValue : DBNull.Value;

			if (parameter.DbType != null) {
				dbParameter.DbType = parameter.DbType.Value;
			}
			else if (parameterValue != null) {
				dbParameter.DbType = GetDbTypeFromType( parameterValue.GetType() );
			}
			else {
				throw new DataAccessException(
					string.Format( "Command prameter {0} value is null and paremeter has no DbType set. You have to specify DbType for parameter: {0}.", parameter.Name ) );
			}

			dbParameter.SourceColumn = parameter.SourceColumnName;
			dbParameter.Direction = parameter.Direction;
			dbParameter.SourceVersion = parameter.SourceVersion;
			// Size is copied only when set; otherwise the DbParameter keeps whatever Size it
			// already has.
			if (parameter.Size != null) {
				dbParameter.Size = parameter.Size.Value;
			}
		}

		/// <summary>
		/// Copies output, input-output and return values back into parameters with the same name;
		/// DBNull becomes null, and
		/// names with no match are ignored.
		/// </summary>
		internal static void FillOutputParameters(ParameterCollection parameters, DbParameterCollection dbParameters) {
			// A null provider collection leaves every parameter unchanged.
			if (dbParameters != null) {
				foreach (DbParameter dbParameter in dbParameters) {
					if (dbParameter.Direction != ParameterDirection.Input) {
						string key = dbParameter.ParameterName;
						if (parameters.Contains( key )) {
							if (dbParameter.Value == DBNull.Value)
								parameters[key].Value = null;
							else
								parameters[key].Value = dbParameter.Value;
						}
					}
				}
			}
		}

		/// <summary>
		/// Nullable types are unwrapped first, so int? maps to Int32 just like int. Types not
		/// listed, such as short or byte, fall back to String.
		/// </summary>
		internal static DbType GetDbTypeFromType(Type type) {
			Type nullableType = System.Nullable.GetUnderlyingType( type );
			if (nullableType != null) {
				type = nullableType;
			}
			if (type == typeof( string )) return DbType.String;
			if (type == typeof( byte[] )) return DbType.Binary;
			if (type == typeof( Guid )) return DbType.Guid;
			if (type == typeof( int )) return DbType.Int32;
			if (type == typeof( float )) return DbType.Single;
			if (type == typeof( double )) return DbType.Double;
			if (type == typeof( decimal )) return DbType.Decimal;
			if (type == typeof( DateTime )) return DbType.DateTime;
			if (type == typeof( long )) return DbType.Int64;
			if (type == typeof( bool )) return DbType.Boolean;
			return DbType.String;
		}
	}
}
