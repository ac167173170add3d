/*
 * Holds command definitions keyed by enum values, so each data access class can register its SQL
 * under its own enum members and look it up later. The constructor is private, so instances come
 * from Empty, which builds a new, unshared collection on every read. Set adds or replaces, so
 * setting a key again overwrites the earlier definition.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;

#endregion

namespace Velletec.Library.DataAccess {
	public class CommandDefinitionCollection : IEnumerable<CommandDefinition> {
		private Dictionary<Enum, CommandDefinition> _commands;

		private CommandDefinitionCollection() {
			_commands = new Dictionary<Enum, CommandDefinition>();
		}

		public static CommandDefinitionCollection Empty {
			get {
				return new CommandDefinitionCollection();
			}
		}

		/// <summary>
		/// A key that was never set, or was removed, throws DataAccessException instead of
		/// returning null.
		/// </summary>
		public CommandDefinition this[Enum commandKey] {
			get {
				if (_commands.ContainsKey( commandKey )) {
					return _commands[commandKey];
				}
				else {
					throw new DataAccessException( string.Format( "There is no  command definition with key: {0}.", commandKey ) );
				}
			}
		}

		public IEnumerator<CommandDefinition> GetEnumerator() {
			return _commands.Values.GetEnumerator();
		}

		System.Collections.IEnumerator IEnumerable.GetEnumerator() {
			return _commands.Values.GetEnumerator();
		}

		public void Set(Enum commandKey, string commandText) {
			Set( commandKey, commandText, ParameterCollection.Empty );
		}

		public void Set(Enum commandKey, string commandText, ParameterCollection parameters) {
			Set( commandKey, new CommandDefinition( commandText, parameters ) );
		}

		public void Set(Enum commandKey, string commandText, string insertText, string updateText, string deleteText) {
			Set( commandKey, new CommandDefinition( commandText, insertText, updateText, deleteText ) );
		}

		/// <summary>
		/// Enum keys compare by type as well as value, so members of two different enums never
		/// collide even when their numbers are equal.
		/// </summary>
		public void Set(Enum commandKey, CommandDefinition commandDefinition) {
			if (_commands.ContainsKey( commandKey )) {
				_commands[commandKey] = commandDefinition;
			}
			else {
				_commands.Add( commandKey, commandDefinition );
			}
		}

		public void Remove(Enum commandKey) {
			if (_commands.ContainsKey( commandKey )) {
				_commands.Remove( commandKey );
			}
		}

		public void Clear() {
			_commands.Clear();
		}
	}
}
