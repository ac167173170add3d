using System;

namespace Velletec.Library.DataAccess.ObjectDataAccess
{
    /// <summary>
    /// Contains information about a join clause.
    /// </summary>
    public class JoinClause
    {
        #region Fields
        string _joinMember;
        private BinaryOperator _operator;
        private Type _parentType;
        private string _parentMember;
        private string _parentAlias;
        #endregion
        #region Properties

        /// <summary>
        /// Gets or sets the join member.
        /// </summary>
        /// <value>The join member.</value>
        public string JoinMember
        {
            get { return _joinMember; }
            set { _joinMember = value; }
        }


        /// <summary>
        /// Gets or sets the type of the binary operator used in a join
        /// </summary>
        /// <value>The type of the comparison.</value>
        public BinaryOperator Operator
        {
            get { return _operator; }
            set { _operator = value; }
        }

        /// <summary>
        /// Gets or sets the type of the parent.
        /// </summary>
        /// <value>The type of the parent.</value>
        public Type ParentType
        {
            get { return _parentType; }
            set { _parentType = value; }
        }

        /// <summary>
        /// Gets or sets the parent member.
        /// </summary>
        /// <value>The parent member.</value>
        public string ParentMember
        {
            get { return _parentMember; }
            set { _parentMember = value; }
        }

        /// <summary>
        /// Gets or sets the parent alias.
        /// </summary>
        /// <value>The parent alias.</value>
        public string ParentAlias
        {
            get { return _parentAlias; }
            set { _parentAlias = value; }
        }
        #endregion
        #region Construtor

        /// <summary>
        /// Creates a new instance of <see cref="JoinClause"/>.
        /// </summary>
        /// <param name="joinMember">Indicates the column of table to be joined.</param>
        /// <param name="binaryOperator">Type of operator used in join o construct.</param>
        /// <param name="parentType">Indicates the parent to compare join with.</param>
        /// <param name="parentMember">Parent member to compare join to member.</param>
        public static JoinClause Create(string joinMember, BinaryOperator binaryOperator, Type parentType, string parentMember)
        {
            // Parent alias is left null. Use the alias overload when the parent type appears more
            // than once in a query.
            return new JoinClause(joinMember, binaryOperator, parentType, parentMember, null);
        }

        /// <summary>
        /// Creates a new instance of <see cref="JoinClause"/>.
        /// </summary>
        /// <param name="joinMember">Indicates the column of table to be joined.</param>
        /// <param name="binaryOperator">Type of operator used in join o construct.</param>
        /// <param name="parentType">Indicates the parent to compare join with.</param>
        /// <param name="parentMember">Parent member to compare join to member.</param>
        /// <param name="parentAlias">Parent Alias.</param>
        public static JoinClause Create(string joinMember, BinaryOperator binaryOperator, Type parentType, string parentMember, string parentAlias)
        {
            return new JoinClause(joinMember, binaryOperator, parentType, parentMember, parentAlias);
        }

        /// <summary>
        /// Creates a new instance of <see cref="JoinClause"/>.
        /// </summary>
        /// <param name="joinMember">Indicates the column of table to be joined.</param>
        /// <param name="binaryOperator">Type of operator used in join o construct.</param>
        /// <param name="parentMember">Parent member to compare join to member.</param>
        /// <remarks>
        /// Parent type will be set internally by query processor.
        /// </remarks>
        public static JoinClause Create(string joinMember, BinaryOperator binaryOperator, string parentMember)
        {
            // ParentType stays null; the parser then joins from the current mapping's type.
            return new JoinClause(joinMember, binaryOperator, null, parentMember, null);
        }

        /// <summary>
        /// Private so that instances are only built through the Create overloads. The properties
        /// remain settable afterwards.
        /// </summary>
        JoinClause(string joinMember, BinaryOperator binaryOperator, Type parentType, string parentMember, string parentAlias)
        {
            _joinMember = joinMember;
            _operator = binaryOperator;
            _parentMember = parentMember;
            _parentType = parentType;
            _parentAlias = parentAlias;
        }
        #endregion
    }
}
