using System;

namespace Velletec.Library.DataAccess.ObjectDataAccess
{
    /// <summary>
    /// This class represents a n-ary constraint.
    /// </summary>
    public class BranchConstraint : Constraint
    {
        private Enum _operator;
        private Constraint[] _constraints;

        /// <summary>
        /// The operator is kept as Enum so that both NaryOperator and UnaryOperator fit; for a
        /// unary operator the array has one element.
        /// </summary>
        internal BranchConstraint(Enum @operator, Constraint[] constraints)
        {
            _operator = @operator;
            _constraints = constraints;
        }

        /// <summary>
        /// Gets the operator.
        /// </summary>
        public Enum Operator
        {
            get { return _operator; }
        }

        /// <summary>
        /// Gets the constraints list.
        /// </summary>
        public Constraint[] Constraints
        {
            get { return _constraints; }
        }
    }
}
