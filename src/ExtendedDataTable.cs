/*
 * A DataTable that carries a CommandDefinition with it. The definition is copied on construction
 * and on Clone, so changes to one table's definition do not reach the caller's copy or another
 * table's. During serialization it is stored and read back under the key "CommandDefinition".
 */
using System;
using System.Runtime.Serialization;
using System.Data;

namespace Velletec.Library.DataAccess
{
	[Serializable]
	class ExtendedDataTable : DataTable, ISerializable
	{
		private CommandDefinition _commandDefinition;

		internal CommandDefinition CommandDefinition
		{
			get { return _commandDefinition; }
			set { _commandDefinition = value; }
		}

		internal ExtendedDataTable(CommandDefinition commandDefinition)
			: base()
		{
			_commandDefinition = commandDefinition.Clone();
		}

		private ExtendedDataTable()
			: base()
		{
		}

		#region Custom serialization
		internal ExtendedDataTable(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			this.CommandDefinition = (CommandDefinition)info.GetValue("CommandDefinition", typeof(CommandDefinition));
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("CommandDefinition", this.CommandDefinition, typeof(CommandDefinition));
		}
		#endregion
		public override DataTable Clone()
		{
			DataTable clone = base.Clone();
			// The cast assumes base.Clone creates an ExtendedDataTable, and the private
			// parameterless constructor gives it one to create.
			ExtendedDataTable extendedClone = (ExtendedDataTable)clone;
			extendedClone.CommandDefinition = this.CommandDefinition.Clone();
			return clone;
		}
	}
}
