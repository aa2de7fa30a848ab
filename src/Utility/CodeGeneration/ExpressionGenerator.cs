/*
 * A thin factory over System.CodeDom expression types, used to build the expressions of generated
 * code. Each method wraps one CodeDom constructor, and the results are nested in one another or
 * placed in statements, such as those of StatementGenerator. One instance is shared through
 * Instance.
 */
using System.CodeDom;

namespace DataAccessLibrary.Utility.CodeGeneration
{
    /// <summary>
    /// CodeDom expressions.
    /// </summary>
    public class ExpressionGenerator
    {
        internal ExpressionGenerator()
        {
        }

        public static ExpressionGenerator Instance { get; } = new ExpressionGenerator();

        /// <summary>
        /// Renders as null in the generated C#.
        /// </summary>
        public CodeExpression NullExpression()
        {
            return new CodePrimitiveExpression(null);
        }

        public CodeExpression ValueExpression(object value)
        {
            // 5 renders as 5, and "a" as a quoted string literal.
            return new CodePrimitiveExpression(value);
        }

        public CodeExpression ThisExpression()
        {
            return new CodeThisReferenceExpression();
        }

        public CodeExpression BaseExpression()
        {
            return new CodeBaseReferenceExpression();
        }

        /// <summary>
        /// The type is referenced by name only and is resolved when the generated source compiles.
        /// </summary>
        public CodeExpression TypeOfExpression(string typeName)
        {
            return new CodeTypeOfExpression(typeName);
        }

        public CodeExpression VariableReferenceExpression(string name)
        {
            return new CodeVariableReferenceExpression(name);
        }

        public CodeExpression ObjectInstantiation(CodeTypeReference type, params CodeExpression[] arguments)
        {
            return new CodeObjectCreateExpression(type, arguments);
        }

        /// <summary>
        /// Returns the concrete invoke type, so StatementGenerator can wrap it in an expression
        /// statement.
        /// </summary>
        public CodeMethodInvokeExpression MethodInvocation(CodeExpression target, string methodName, params CodeExpression[] arguments)
        {
            return new CodeMethodInvokeExpression(target, methodName, arguments);
        }

        public CodeExpression PropertyReferenceExpression(CodeExpression target, string propertyName)
        {
            return new CodePropertyReferenceExpression(target, propertyName);
        }

        /// <summary>
        /// target.Name[indices]; a null target is this.
        /// </summary>
        public CodeExpression PropertyReferenceExpression(CodeExpression target, string propertyName, params CodeExpression[] indices)
        {
            CodeExpression property = new CodePropertyReferenceExpression(target ?? new CodeThisReferenceExpression(), propertyName);
            // With no indices the plain property is returned: (null, "Items") gives this.Items,
            // and (null, "Items", 0) gives this.Items[0].
            return indices == null || indices.Length == 0 ? property : new CodeIndexerExpression(property, indices);
        }
    }
}
