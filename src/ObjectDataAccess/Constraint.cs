/*
 * Factory methods build a constraint tree for loading persistent objects. A root node carries
 * ordering, a paging start and count, an alias, a distinct flag and an inner constraint. Join
 * nodes link another type through join clauses, branch nodes combine constraints under an
 * operator, and leaf nodes compare one member with a value. Every CreateRoot overload fills in the
 * arguments it lacks and calls the six-argument overload, which is the only one that creates the
 * RootConstraint.
 */
using System;
using System.Collections.Generic;

namespace Velletec.Library.DataAccess.ObjectDataAccess
{
    /// <summary>
    /// This class represents a constraint used to load persistent objects.
    /// </summary>
    public class Constraint
    {
        /// <summary>
        /// Arguments an overload lacks default to a null order list, -1 for startIndex and count, a
        /// null inner constraint, a null alias and distinct false.
        /// </summary>
        public static Constraint CreateRoot(bool distinct)
        {
            return CreateRoot(null, -1, -1, null, null, distinct);
        }

        public static Constraint CreateRoot(Constraint constraint)
        {
            return CreateRoot(null, -1, -1, constraint, null, false);
        }

        public static Constraint CreateRoot(Dictionary<string, OrderDirections> memberOrderList)
        {
            return CreateRoot(memberOrderList, -1, -1, null, null, false);
        }

        public static Constraint CreateRoot(Constraint constraint, bool distinct)
        {
            return CreateRoot(null, -1, -1, constraint, null, distinct);
        }

        public static Constraint CreateRoot(Dictionary<string, OrderDirections> memberOrderList, bool distinct)
        {
            return CreateRoot(memberOrderList, -1, -1, null, null, distinct);
        }

        /// <summary>
        /// The other overloads without an order list pass null, but this one passes an empty
        /// dictionary along with the given start index and count.
        /// </summary>
        public static Constraint CreateRoot(int startIndex, int count)
        {
            return CreateRoot(new Dictionary<string, OrderDirections>(), startIndex, count, null, null, false);
        }

        public static Constraint CreateRoot(Dictionary<string, OrderDirections> memberOrderList, int startIndex, int count)
        {
            return CreateRoot(memberOrderList, startIndex, count, null, null, false);
        }

        public static Constraint CreateRoot(Constraint constraint, string alias)
        {
            return CreateRoot(null, -1, -1, constraint, alias, false);
        }

        public static Constraint CreateRoot(Dictionary<string, OrderDirections> memberOrderList, Constraint constraint)
        {
            return CreateRoot(memberOrderList, -1, -1, constraint, null, false);
        }

        public static Constraint CreateRoot(Constraint constraint, string alias, bool distinct)
        {
            return CreateRoot(null, -1, -1, constraint, alias, distinct);
        }

        public static Constraint CreateRoot(Dictionary<string, OrderDirections> memberOrderList, int startIndex, int count, bool distinct)
        {
            return CreateRoot(memberOrderList, startIndex, count, null, null, distinct);
        }

        public static Constraint CreateRoot(Dictionary<string, OrderDirections> memberOrderList, Constraint constraint, bool distinct)
        {
            return CreateRoot(memberOrderList, -1, -1, constraint, null, distinct);
        }

        public static Constraint CreateRoot(Dictionary<string, OrderDirections> memberOrderList, int startIndex, int count, Constraint constraint)
        {
            return CreateRoot(memberOrderList, startIndex, count, constraint, null, false);
        }

        public static Constraint CreateRoot(Dictionary<string, OrderDirections> memberOrderList, Constraint constraint, string alias)
        {
            return CreateRoot(memberOrderList, -1, -1, constraint, alias, false);
        }

        public static Constraint CreateRoot(Dictionary<string, OrderDirections> memberOrderList, Constraint constraint, string alias, bool distinct)
        {
            return CreateRoot(memberOrderList, -1, -1, constraint, alias, distinct);
        }

        public static Constraint CreateRoot(Dictionary<string, OrderDirections> memberOrderList, int startIndex, int count, Constraint constraint, bool distinct)
        {
            return CreateRoot(memberOrderList, startIndex, count, constraint, null, distinct);
        }

        public static Constraint CreateRoot(Dictionary<string, OrderDirections> memberOrderList, int startIndex, int count, Constraint constraint, string alias)
        {
            return CreateRoot(memberOrderList, startIndex, count, constraint, alias, false);
        }

        /// <summary>
        /// Each other CreateRoot overload ends here and passes its values to RootConstraint
        /// unchanged.
        /// </summary>
        public static Constraint CreateRoot(Dictionary<string, OrderDirections> memberOrderList, int startIndex, int count, Constraint constraint, string alias, bool distinct)
        {
            return new RootConstraint(memberOrderList, startIndex, count, constraint, alias, distinct);
        }

        /// <summary>
        /// Without an alias argument the join alias is null; because joinClauses is a params array,
        /// a caller may pass no clauses and get an empty array.
        /// </summary>
        public static Constraint CreateJoin(Type joinType, Constraint constraint, params JoinClause[] joinClauses)
        {
            return new JoinConstraint(joinType, null, constraint, joinClauses);
        }

        public static Constraint CreateJoin(Type joinType, string joinAlias, Constraint constraint, params JoinClause[] joinClauses)
        {
            return new JoinConstraint(joinType, joinAlias, constraint, joinClauses);
        }

        /// <summary>
        /// A leaf tests one member, named as a string, against value with a binary operator.
        /// </summary>
        public static Constraint Create(BinaryOperator binaryOperator, string memberName, object value)
        {
            return new LeafConstraint(binaryOperator, memberName, value);
        }

        /// <summary>
        /// The branch keeps the n-ary operator and the given array of operands as they are.
        /// </summary>
        public static Constraint Create(NaryOperator naryOperator, params Constraint[] constraints)
        {
            return new BranchConstraint(naryOperator, constraints);
        }

        /// <summary>
        /// The single operand is wrapped in a one-element array, so unary and n-ary nodes share
        /// BranchConstraint, whose Operator is typed Enum so it can hold either operator type.
        /// </summary>
        public static Constraint Create(UnaryOperator unaryOperator, Constraint constraints)
        {
            return new BranchConstraint(unaryOperator, new Constraint[] { constraints });
        }
    }
}
