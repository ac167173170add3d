/*
 * Turns a constraint tree over a mapped type into the separate SQL text fragments of a SELECT,
 * plus the parameter values those fragments reference. Parse fills the fragments, and callers read
 * them back through the properties afterwards. One recursive walk over the tree uses the counters,
 * the alias dictionary and the parameter collection held by the instance, so each instance is
 * meant for a single Parse. Joins append to the join text while returning where-text for their
 * inner constraints. Paging with a start index is expressed as a NOT EXISTS over a second parser's
 * TOP query, whose aliases use a longer prefix.
 */
namespace Velletec.Library.DataAccess.ObjectDataAccess
{
    using System;
    using System.Collections.Generic;
    using System.Data;

    /// <summary>
    /// Converts constraint tree to string parts.
    /// </summary>
    internal class ConstraintParser
    {
        #region Private member variables

        #region Extracted string parts

        /// <summary>
        /// Fragments are filled by Parse; table, columns and where stay null until it runs.
        /// </summary>
        private string _tableText;
        private string _columnsText;
        private string _joinText;
        private string _whereText;
        private string _orderText;
        private string _topText;
        /// <summary>
        /// Collects the values for every parameter name written into the where text, including
        /// those added by custom constraints.
        /// </summary>
        private ParameterCollection _parameterCollection;

        #endregion

        #region Help

        /// <summary>
        /// Both counters only grow, so every generated alias and parameter name within one parser
        /// is distinct.
        /// </summary>
        private int _parameterCounter;
        private int _aliasCounter;
        /// <summary>
        /// When a constraint uses paging or joins, columns and tables are qualified with aliases;
        /// otherwise bare bracketed names are emitted.
        /// </summary>
        private bool _useAliases;
        private string _tableAliasPrefix;
        private bool _isDisctinct = false; 
        #endregion

        private MappingInfo _mappingInfo;
        private Constraint _constraint;
        /// <summary>
        /// Maps caller-chosen alias names to generated aliases so several joins or join clauses can
        /// refer to the same table instance.
        /// </summary>
        private Dictionary<string, string> _namedAliasDictionary = new Dictionary<string, string>();
        #endregion

        #region Constructors

        /// <summary>
        /// The default prefix "t_" makes the first alias "t_1".
        /// </summary>
        public ConstraintParser(MappingInfo mappingInfo, Constraint constraint)
        {
            _tableAliasPrefix = "t_";
            _aliasCounter = 0;
            _parameterCounter = 0;
            // Fixed once here from the tree shape, so every fragment of this parse agrees on
            // whether aliases are used.
            _useAliases = isPagingInConstraint(constraint) || isJoinInConstraint(constraint);
            _parameterCollection = Velletec.Library.DataAccess.ParameterCollection.Empty;
            _joinText = string.Empty;
            _orderText = string.Empty;
            _topText = string.Empty;
            _mappingInfo = mappingInfo;
            _constraint = constraint;
        }

        /// <summary>
        /// Used only for the paging subquery; prefix "t_" plus "_" gives aliases "t__1", "t__2"
        /// that cannot clash with the outer query's "t_N".
        /// </summary>
        private ConstraintParser(MappingInfo mappingInfo, Constraint constraint, string tablePrefix)
        {
            _tableAliasPrefix = tablePrefix;
            _aliasCounter = 0;
            _parameterCounter = 0;
            _useAliases = isPagingInConstraint(constraint) || isJoinInConstraint(constraint);
            _parameterCollection = Velletec.Library.DataAccess.ParameterCollection.Empty;
            _joinText = string.Empty;
            _orderText = string.Empty;
            _topText = string.Empty;
            _mappingInfo = mappingInfo;
            _constraint = constraint;
        }

        #endregion

        #region Public properties

        public bool IsDistinct
        {
            get { return _isDisctinct; }
        }

        public string TableText
        {
            get { return _tableText; }
        }

        public string ColumnsText
        {
            get { return _columnsText; }
        }

        public string JoinText
        {
            get { return _joinText; }
        }

        public string WhereText
        {
            get { return _whereText; }
        }

        public string OrderText
        {
            get { return _orderText; }
        }

        public string TopText
        {
            get { return _topText; }
        }

        public ParameterCollection ParameterCollection
        {
            get { return _parameterCollection; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// ignorePaging is true for the nested subquery parser, which stops it from building a
        /// further paging subquery of its own.
        /// </summary>
        public void Parse(bool ignorePaging)
        {
            // Taken first, so the main table is always prefix plus 1, for example "t_1".
            string mainTableAlias=getUniqueTableAlias();

            _columnsText = getColumnsText(_mappingInfo,mainTableAlias);

            _tableText = getTableStatement(_mappingInfo.TableName, mainTableAlias);

            // Only a root node carries distinct, ordering, paging and a named alias; any other top
            // node is parsed directly.
            RootConstraint rootConstraint = _constraint as RootConstraint;
            string startIndexWhereCondition;

            // parse where Constraint Text
            if (rootConstraint != null)
            {
                _isDisctinct = rootConstraint.IsDistinct;

                // if its a named to alias
                if (!string.IsNullOrEmpty(rootConstraint.Alias))
                {
                    // Registering the root's name lets join clauses refer back to the main table
                    // by that name.
                    _namedAliasDictionary[rootConstraint.Alias] = mainTableAlias;
                }

                _whereText = parseRootConstraint(rootConstraint, mainTableAlias, _mappingInfo);
            }
            else
            {
                _whereText = parse(_constraint, mainTableAlias, _mappingInfo);
            }

            // append Where text with space
            if (_whereText != string.Empty)
            {
                // The prefix is added only when some condition was produced, so an empty tree
                // yields no WHERE at all.
                _whereText = "WHERE " + _whereText;
            }

            // add  paging conditions to _whereText
            if (!ignorePaging && rootConstraint != null && rootConstraint.Count >= 0 && rootConstraint.StartIndex > 0 )
            {

                // Example: StartIndex 20 and Count 10 skip the first 20 rows by excluding them
                // through NOT EXISTS. The outer TOP 10 set in parseRootConstraint then limits the
                // rest, provided an order was given.
                startIndexWhereCondition = GetPagingWhereConditionPart(rootConstraint.StartIndex, mainTableAlias);

                // The paging part may be the only condition or may be ANDed onto existing ones.
                if (_whereText == string.Empty)
                    _whereText = "WHERE " + startIndexWhereCondition;
                else
                    _whereText = _whereText + " AND " + startIndexWhereCondition;

            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Dispatches on the node's runtime type. A null node or an unrecognised type contributes
        /// an empty string, which callers drop.
        /// </summary>
        private string parse(Constraint constraint, string currentTableAlias, MappingInfo mappingInfo)
        {
            if (constraint == null)
            {
                return string.Empty;
            }
            else
            {
                LeafConstraint leafConstraint = constraint as LeafConstraint;
                BranchConstraint branchConstraint;
                JoinConstraint joinConstraint;
                RootConstraint rootConstraint;
                CustomConstraint customConstraint;

                if (leafConstraint != null)
                {
                    return parseLeafConstraint(leafConstraint, currentTableAlias, mappingInfo);
                }
                else if ((branchConstraint = constraint as BranchConstraint) != null)
                {
                    return parseBranchConstraint(branchConstraint, currentTableAlias, mappingInfo);
                }
                else if ((joinConstraint = constraint as JoinConstraint) != null)
                {
                    return parseJoinConstraint(joinConstraint, currentTableAlias, mappingInfo);
                }
                else if ((rootConstraint = constraint as RootConstraint) != null)
                {
                    // A root is accepted only as the top node handled by Parse, never nested
                    // inside the tree.
                    throw new ConstraintParseException("You can not use root constraint as not a root node.");
                }
                else if ((customConstraint = constraint as CustomConstraint) != null)
                {
                    // A custom constraint builds its own SQL, so it receives the current mapping
                    // and, only when aliases are in use, the alias to qualify columns with.
                    customConstraint.mappingInfo = mappingInfo;

                    if (_useAliases)
                    {
                        customConstraint.CurrentTableAlias = currentTableAlias;
                    }
                    else
                    {
                        customConstraint.CurrentTableAlias = null;
                    }

                    // The collection is passed by ref so the custom code can add or replace it.
                    // The delegate shares this parser's counter, so its names stay unique.
                    return customConstraint.Get(ref _parameterCollection, new CustomConstraint.GetUniqueParameterNameDelegate(getUniqueParameterName));
                }
                else
                    return string.Empty;
            }
        }

        private string parseLeafConstraint(LeafConstraint leafConstraint, string currentTableAlias, MappingInfo mappingInfo)
        {
            // get the MemberMapping of the object member
            MemberMapping memberMapping = mappingInfo.GetMappingForMember(leafConstraint.MemberName, true, true);

            // get the column name connected to the object member
            string columnName = memberMapping.ColumnName;

            // get an unique parameter name connected to the object member
            string paramName = getUniqueParameterName(columnName);

            // get operator string value
            string operatorString = getOperatorString(leafConstraint.BinaryOperator);

            // if value is not null add to parameters and use normal where statement else use
            // IS NULL and IS NOT NULL statements
            if (leafConstraint.Value != null)
            {

                // add the value to the parameter list
                _parameterCollection.Set(paramName, memberMapping.DbType, memberMapping.Size, leafConstraint.Value);

                return string.Format(" ({0} {1} {2})", getColumnStatement(currentTableAlias, columnName), operatorString, paramName);
            }
            else
            {
                // A null value cannot be compared through a parameter, so only equality and
                // inequality are allowed, mapped to IS NULL and IS NOT NULL.
                if (leafConstraint.BinaryOperator == BinaryOperator.Equal)
                {
                    return string.Format(" ({0} IS NULL)", getColumnStatement(currentTableAlias, columnName));
                }
                else if (leafConstraint.BinaryOperator == BinaryOperator.NotEqual)
                {
                    return string.Format(" ({0} IS NOT NULL)", getColumnStatement(currentTableAlias, columnName));
                }
                else
                {
                    // Any other operator with a null value fails the whole parse.
                    throw new ObjectDataAccessException (
                        string.Format("You can not use operator: {0} with null value.", leafConstraint.BinaryOperator));
                }
            }

        }

        /// <summary>
        /// Appends a join line for the joined type to _joinText and returns the where-text of the
        /// join's inner constraint. That text is evaluated against the joined table's alias and
        /// mapping.
        /// </summary>
        private string parseJoinConstraint(JoinConstraint joinConstraint, string currentTableAlias, MappingInfo mappingInfo)
        {
            // get The mapping info of the join type
            MappingInfo joinMappingInfo = MappingInfo.GetMappingInfo(joinConstraint.JoinType);

            // get a unique table alias string
            string tableAlias = getUniqueTableAlias();

            // A named join that was already registered reuses the existing alias, so the same
            // table instance is joined again under that alias. The freshly generated alias is then
            // discarded, which only advances the counter.
            string joinCondition = "";
            if (!string.IsNullOrEmpty(joinConstraint.JoinAlias))
            {
                if (_namedAliasDictionary.ContainsKey(joinConstraint.JoinAlias))
                {
                    tableAlias = _namedAliasDictionary[joinConstraint.JoinAlias];
                }
                else
                {
                    _namedAliasDictionary[joinConstraint.JoinAlias] = tableAlias;
                }
            }

            // generate join on statement
            if (joinConstraint.JoinClauses != null && joinConstraint.JoinClauses.Length > 0)
            {
                // Explicit clauses are ANDed, each comparing a member of the joined type with a
                // member of the parent type. The parent is the current type unless ParentType is
                // set.
                List<string> joinClauseList = new List<string>();

                foreach (JoinClause joinClause in joinConstraint.JoinClauses)
                {
                    MemberMapping joinMemberMapping = joinMappingInfo.GetMappingForMember(joinClause.JoinMember, true, true);
                    string joinOperator = getOperatorString(joinClause.Operator);
                    MappingInfo parentMappingInfo = joinClause.ParentType == null ? mappingInfo : MappingInfo.GetMappingInfo(joinClause.ParentType);
                    MemberMapping parentMemberMapping = parentMappingInfo.GetMappingForMember(joinClause.ParentMember, true, true);
                    // The parent defaults to the table the join hangs from. A named parent not yet
                    // registered gets a new alias here, without a join line of its own.
                    string parentAlias = currentTableAlias;
                    if (!string.IsNullOrEmpty(joinClause.ParentAlias))
                    {
                        if (_namedAliasDictionary.ContainsKey(joinClause.ParentAlias))
                        {
                            parentAlias = _namedAliasDictionary[joinClause.ParentAlias];
                        }
                        else
                        {
                            parentAlias = getUniqueTableAlias();
                            _namedAliasDictionary[joinClause.ParentAlias] = parentAlias;
                        }
                    }

                    joinClauseList.Add(string.Format("{0} {1} {2}",
                            getColumnStatement(tableAlias, joinMemberMapping.ColumnName),
                            joinOperator,
                            getColumnStatement(parentAlias, parentMemberMapping.ColumnName)));
                }

                joinCondition = string.Join(" AND ", joinClauseList.ToArray());
            }
            else
            {
                try
                {
                    // Without explicit clauses, the join condition is first taken from the current
                    // type's join mapping to the joined type, matching that column to the joined
                    // type's primary key.
                    JoinMapping joinMapping = mappingInfo.GetJoin(joinConstraint.JoinType);
                    MemberMapping primarykeyMapping = joinMappingInfo.GetMappingForMember(joinMappingInfo.PrimaryKeyMember, true, true);
                    joinCondition = string.Format("{0}={1}", getColumnStatement(currentTableAlias, joinMapping.ColumnName), getColumnStatement(tableAlias, primarykeyMapping.ColumnName));

                }
                catch
                {
                    // If the first lookup throws for any reason, the reverse direction is tried.
                    // Here the joined type's join column points at the current type's primary key,
                    // and a failure here propagates.
                    JoinMapping joinMapping = joinMappingInfo.GetJoin(mappingInfo.Type);
                    MemberMapping primarykeyMapping = mappingInfo.GetMappingForMember(mappingInfo.PrimaryKeyMember, true, true);
                    joinCondition = string.Format("{0}={1}", getColumnStatement(tableAlias, joinMapping.ColumnName), getColumnStatement(currentTableAlias, primarykeyMapping.ColumnName));
                }

            }

            // Lowercase " on " is prepended only when a condition exists; an empty condition
            // leaves a bare join.
            if (!string.IsNullOrEmpty(joinCondition))
            {
                joinCondition = " on " + joinCondition;
            }


            // append join line to _joinText
            _joinText += string.Format(" join {0}{1}", getTableStatement(joinMappingInfo.TableName, tableAlias), joinCondition);

            // parse the members of mapped joins
            return parse(joinConstraint.Constraint, tableAlias, joinMappingInfo);
        }

        /// <summary>
        /// Builds ORDER BY and TOP from the root. The where text comes from its inner constraint.
        /// </summary>
        private string parseRootConstraint(RootConstraint rootConstraint, string currentTableAlias, MappingInfo mappingInfo)
        {
            // parse root element sorting options
            if (rootConstraint.MemberOrderList.Count > 0)
            {
                List<string> orderStatements = new List<string>();
                
                foreach (string memberName in rootConstraint.MemberOrderList.Keys)
                {
                    MemberMapping orderElementMapping = mappingInfo.GetMappingForMember(memberName, true, true);
                    string columnName = orderElementMapping.ColumnName;

                    orderStatements.Add(string.Format("{0} {1}",
                        getColumnStatement(currentTableAlias,columnName ),
                        rootConstraint.MemberOrderList[memberName].ToString()));

                }

                // Each ordered member becomes "alias.[Column] direction", where direction is the
                // ToString of the stored order value, for example "t_1.[Name] Asc".
                _orderText = string.Format(" ORDER BY {0}", string.Join(", ", orderStatements.ToArray()));

                // TOP is emitted only together with an ORDER BY; a root with paging values but no
                // ordering gets no TOP.
                if (rootConstraint.StartIndex >= 0 && rootConstraint.Count >= 0)
                {
                    _topText = "TOP " + rootConstraint.Count.ToString();
                }
            }

            // parse the constraints in the root constraint
            return parse(rootConstraint.Constraint, currentTableAlias, mappingInfo);
        }

        /// <summary>
        /// Children that yield no text are dropped before combining, so empty or null
        /// sub-constraints never produce dangling operators.
        /// </summary>
        private string parseBranchConstraint(BranchConstraint branchConstraint, string currentTableAlias, MappingInfo mappingInfo)
        {
            int subConstraintCount = branchConstraint.Constraints.Length;
            List<string> conditionElements = new List<string>();

            for (int i = 0; i < subConstraintCount; i++)
            {
                string condition = parse(branchConstraint.Constraints[i], currentTableAlias, mappingInfo);

                if (!string.IsNullOrEmpty(condition))
                    conditionElements.Add(condition);
            }

            string[] nonEmptyConditionElements = conditionElements.ToArray();

            // If every child is empty, the branch disappears from the where text entirely.
            if (nonEmptyConditionElements.Length <= 0)
            {
                // there is no condition satisfies the criteria
                // return empty string for statement
                return string.Empty;
            }
            if (branchConstraint.Operator is UnaryOperator)
            {
                // it must have only one condition element
                // ignore any other elements
                UnaryOperator op = (UnaryOperator)branchConstraint.Operator;

                // A unary operator is written as its enum name in front of the first surviving
                // child only.
                return string.Format("{0} {1}", getOperatorString(op), nonEmptyConditionElements[0]);
            }
            else if (branchConstraint.Operator is NaryOperator)
            {
                NaryOperator op = (NaryOperator)branchConstraint.Operator;

                // Example: two children " (a = @a_1)" and " (b = @b_2)" become "( (a = @a_1) OP
                // (b = @b_2))", with OP the operator's enum name.
                return string.Format("({0})", string.Join(string.Format(" {0} ", getOperatorString(op)), nonEmptyConditionElements));
            }

            return string.Empty;
        }

        /// <summary>
        /// Re-parses the same constraint with a nested parser to get the first skipCount rows in
        /// the same order. It returns a condition excluding any main-table row whose primary key
        /// appears among them.
        /// </summary>
        private string GetPagingWhereConditionPart(int skipCount, string mainTableAlias)
        {
            // The nested parser keeps its own counters, parameter collection and join text. Its
            // where text carries no paging part because ignorePaging is true.
            ConstraintParser cp = new ConstraintParser(_mappingInfo, _constraint, _tableAliasPrefix + "_");

            cp.Parse(true);

            // statement select * from <<table+joins>> where <<whereparts>> order by <<orderParts>>
            string baseStatement = "SELECT {0} {1} {2} FROM {3} {4} {5} {6}";

            // get subquery statement
            string subQueryStatement = string.Format(baseStatement,
                    cp.IsDistinct ? "DISTINCT" : "",
                    "TOP " + skipCount.ToString(),
                    cp.ColumnsText,
                    cp.TableText,
                    cp.JoinText,
                    cp.WhereText,
                    cp.OrderText);

            // Drawn from the outer parser's counter, for example "t_3" after one join, so it does
            // not collide with the main or joined table aliases.
            string subQueryAlias = getUniqueTableAlias();

            // Rows are matched on the primary key column, so the mapping must define a primary key
            // member.
            string primarykeyColumnName = _mappingInfo.GetMappingForMember(_mappingInfo.PrimaryKeyMember, false, true).ColumnName;

            string statement = 
                    @" NOT ( EXISTS(
                SELECT NULL AS [EMPTY]
                FROM (
                " + subQueryStatement + @"
                ) AS " + subQueryAlias +
                @"
                WHERE " + string.Format("{0}.{1}", subQueryAlias, primarykeyColumnName) +
                " = " + string.Format("{0}.{1}", mainTableAlias, primarykeyColumnName) + @"
                ))";

            return statement;
        }

        /// <summary>
        /// Example: table Person with alias t_1 gives "[Person] t_1" when aliases are on and
        /// "[Person]" otherwise.
        /// </summary>
        private string getTableStatement(string tableName, string tableAlias)
        {
            if (_useAliases)
            {
                return string.Format("[{0}] {1}", tableName, tableAlias);
            }
            else
            {
                return string.Format("[{0}]", tableName);
            }
        }

        /// <summary>
        /// Aliases are dropped when not in use, which is valid only because a query without joins
        /// or paging reads from a single table.
        /// </summary>
        private string getColumnStatement(string tableAlias, string columnName)
        {
            if (_useAliases)
            {
                return string.Format("{0}.[{1}]", tableAlias, columnName);
            }
            else
            {
                return string.Format("[{0}]", columnName);
            }
        }

        /// <summary>
        /// Example: mapped columns A and B with alias t_1 give "t_1.A, t_1.B"; without aliases they
        /// give "A, B".
        /// </summary>
        private string getColumnsText(MappingInfo mappingInfo, string tableAlias)
        {

            if (_useAliases)
            {
                return string.Format("{0}.{1}", tableAlias, string.Join(", " + tableAlias + ".", mappingInfo.MappedTableColumns));
            }
            else
            {
                return string.Join(", ", mappingInfo.MappedTableColumns);
            }
        }

        /// <summary>
        /// The counter is incremented before formatting, so numbering starts at 1.
        /// </summary>
        private string getUniqueTableAlias()
        {
            ++_aliasCounter;
            return string.Format("{0}{1}", _tableAliasPrefix, _aliasCounter.ToString());
        }

        private string getUniqueParameterName(string columnName)
        {
            ++_parameterCounter;
            return string.Format("@{0}_{1}", columnName, _parameterCounter.ToString());
        }

        private string getOperatorString(UnaryOperator operatorType)
        {
            return operatorType.ToString();
        }

        private string getOperatorString(NaryOperator operatorType)
        {
            return operatorType.ToString();
        }

        /// <summary>
        /// Only these comparison operators are mapped; any other value throws
        /// NotImplementedException.
        /// </summary>
        private string getOperatorString(BinaryOperator operatorType)
        {
            switch (operatorType)
            {
                case BinaryOperator.Equal: return "=";
                case BinaryOperator.GreaterOrEqual: return ">=";
                case BinaryOperator.GreaterThan: return ">";
                case BinaryOperator.LessOrEqual: return "<=";
                case BinaryOperator.LessThan: return "<";
                case BinaryOperator.Like: return "LIKE";
                case BinaryOperator.NotEqual: return "!=";
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Searches the tree for any join node. Leaves and custom constraints count as having none.
        /// </summary>
        private bool isJoinInConstraint(Constraint constraint)
        {
            if (constraint == null)
                return false;

            JoinConstraint joinConstraint;
            LeafConstraint leafConstraint;
            BranchConstraint branchConstraint;

            if ((joinConstraint = constraint as JoinConstraint) != null)
            {
                return true;
            }
            else if ((leafConstraint = constraint as LeafConstraint) != null)
            {
                return false;
            }
            else if ((branchConstraint = constraint as BranchConstraint) != null)
            {
                // Short-circuits on the first child that contains a join.
                for (int i = 0; i < branchConstraint.Constraints.Length; i++)
                    if (isJoinInConstraint(branchConstraint.Constraints[i]))
                        return true;
            }

            RootConstraint rootConstraint;

            // A root nested anywhere is also searched, though parse rejects roots below the top.
            if ((rootConstraint = constraint as RootConstraint) != null)
            {
                return isJoinInConstraint(rootConstraint.Constraint);
            }

            return false;
        }

        /// <summary>
        /// Only the top node is checked, since paging can be set only on a root.
        /// </summary>
        private bool isPagingInConstraint(Constraint constraint)
        {
            RootConstraint rootConstraint;

            if ((rootConstraint = constraint as RootConstraint) != null)
            {

                // A StartIndex of 0 counts as paging here and turns aliases on, although Parse
                // adds the NOT EXISTS part only when StartIndex is above 0.
                return rootConstraint.StartIndex >= 0 && rootConstraint.Count >= 0;
            }

            return false;
        }

        #endregion
    }
}
