using System;

namespace Velletec.Library.DataAccess
{
	[Serializable]
	public class CommandDefinition
	{
		/// <summary>
		/// Leaves every text and parameter collection null. Clone starts from this state.
		/// </summary>
		public CommandDefinition()
		{
		}

		/// <summary>
		/// Chains to the four-text constructor, then replaces its empty Parameters with the given
		/// collection, which may be null.
		/// </summary>
		public CommandDefinition(string text, ParameterCollection parameters) : this(text, null, null, null)
		{
			_parameters = parameters;
		}

		/// <summary>
		/// Parameter collections start as ParameterCollection.Empty. A null text means there is no
		/// such command.
		/// </summary>
		public CommandDefinition(string text, string insertText, string updateText, string deleteText)
		{
			_text = text;
			_parameters = ParameterCollection.Empty;
			_insertText = insertText;
			_insertParameters = ParameterCollection.Empty;
			_updateText = updateText;
			_updateParameters = ParameterCollection.Empty;
			_deleteText = deleteText;
			_deleteParameters = ParameterCollection.Empty;
		}

		private string _text;
		/// <summary>
		/// Text of the command. It must be valid SQL code.
		/// </summary>
		public string Text
		{
			get { return _text; }
			set { _text = value; }
		}

		private ParameterCollection _parameters;
		/// <summary>
		/// Collections of input parameters for the command. If the
		///	InsertText, UpdateText or DeleteText is empty then these same parameters are passed to command special commands.
		/// </summary>
		public ParameterCollection Parameters
		{
			get { return _parameters; }
			set { _parameters = value; }
		}

		private string _insertText;
		/// <summary>
		/// User specific command for insertion of a new record.
		/// </summary>
		public string InsertText
		{
			get { return _insertText; }
			set { _insertText = value; }
		}

		/// <summary>
		/// Collection of parameters for user insertion command.
		/// </summary>
		public ParameterCollection InsertParameters
		{
			get { return _insertParameters; }
			set { _insertParameters = value; }
		}

		/// <summary>
		/// Any non-null InsertText counts, including an empty string. HasUpdateCommand and
		/// HasDeleteCommand follow the same rule.
		/// </summary>
		public bool HasInsertCommand
		{
			get { return (_insertText != null); }
		}

		private bool _hasCustomUpdateCommand = false;
		/// <summary>
		/// SQL code with placeholders for updating existing table row.
		/// </summary>
		public string UpdateText
		{
			get { return _updateText; }
			set { _updateText = value; }
		}

		/// <summary>
		/// Parameter collection for the update command.
		/// </summary>
		public ParameterCollection UpdateParameters
		{
			get { return _updateParameters; }
			set { _updateParameters = value; }
		}

		/// <summary>
		/// Independent of UpdateText: HasUpdateCommand tests the text, while this flag is set
		/// separately inside the library.
		/// </summary>
		internal bool HasCustomUpdateCommand
		{
			get { return _hasCustomUpdateCommand; }
			set { _hasCustomUpdateCommand = value; }
		}



		public bool HasUpdateCommand
		{
			get { return (_updateText != null); }
		}

		private bool _hasCustomDeleteCommand = false;
		/// <summary>
		/// SQL code with placeholders for deleting the row with passed primary key.
		/// </summary>
		public string DeleteText
		{
			get { return _deleteText; }
			set { _deleteText = value; }
		}

		/// <summary>
		/// Collection of parameters for the delete row command.
		/// </summary>
		public ParameterCollection DeleteParameters
		{
			get { return _deleteParameters; }
			set { _deleteParameters = value; }
		}

		internal bool HasCustomDeleteCommand
		{
			get { return _hasCustomDeleteCommand; }
			set { _hasCustomDeleteCommand = value; }
		}

		public bool HasDeleteCommand
		{
			get { return (_deleteText != null); }
		}

		private ParameterCollection _insertParameters;
		private string _updateText;
		private ParameterCollection _updateParameters;
		private string _deleteText;
		private ParameterCollection _deleteParameters;
		private string _primaryKeyColumnName;

		/// <summary>
		/// The name of the primary key column
		/// </summary>
		public string PrimaryKeyColumnName
		{
			get { return _primaryKeyColumnName; }
			set { _primaryKeyColumnName = value; }
		}

		/// <summary>
		/// Creates a copy of the command definition including copies of its parameter collections.
		/// </summary>
		public CommandDefinition Clone()
		{
			CommandDefinition clone = new CommandDefinition();
			clone._text = _text;
			clone._insertText = _insertText;
			clone._updateText = _updateText;
			clone._deleteText = _deleteText;
			// Null collections stay null in the clone rather than becoming Empty.
			if (_parameters != null) clone._parameters = _parameters.Clone();
			if (_insertParameters != null) clone._insertParameters = _insertParameters.Clone();
			if (_updateParameters != null) clone._updateParameters = _updateParameters.Clone();
			if (_deleteParameters != null) clone._deleteParameters = _deleteParameters.Clone();
			clone.PrimaryKeyColumnName = PrimaryKeyColumnName;
			clone._hasCustomUpdateCommand = _hasCustomUpdateCommand;
			clone._hasCustomDeleteCommand = _hasCustomDeleteCommand;
			return clone;
		}
	}
}
