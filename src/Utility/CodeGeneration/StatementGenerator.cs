/*
 * Builds CodeDom statements and passes each, with the target method, to
 * UtilityGenerator.AddStatement, returning what that call gives back. Callers can keep the
 * statement to use again.
 */
using System.CodeDom;

namespace DataAccessLibrary.Utility.CodeGeneration
{
    /// <summary>
    /// CodeDom statements; each is also added to the method given, when there is one.
    /// </summary>
    public class StatementGenerator
    {
        internal StatementGenerator()
        {
        }

        public static StatementGenerator Instance { get; } = new StatementGenerator();

        public CodeVariableDeclarationStatement Variable(CodeMemberMethod method, CodeTypeReference type, string name)
        {
            // The cast needs AddStatement to return the statement it was given. The declaration
            // has no initializer, so a later statement must assign the variable.
            return (CodeVariableDeclarationStatement)UtilityGenerator.Instance.AddStatement(method, new CodeVariableDeclarationStatement(type, name));
        }

        public CodeStatement ReturnAnExpression(CodeMemberMethod method, CodeExpression expression)
        {
            return UtilityGenerator.Instance.AddStatement(method, new CodeMethodReturnStatement(expression));
        }

        public CodeStatement AssignementFromExpression(CodeMemberMethod method, CodeExpression left, CodeExpression right)
        {
            return UtilityGenerator.Instance.AddStatement(method, new CodeAssignStatement(left, right));
        }

        public CodeStatement MethodInvocation(CodeMemberMethod method, CodeExpression target, string methodName, params CodeExpression[] arguments)
        {
            // Wraps the invocation in an expression statement, so it stands alone as one line and
            // any return value is dropped.
            return UtilityGenerator.Instance.AddStatement(method, new CodeExpressionStatement(ExpressionGenerator.Instance.MethodInvocation(target, methodName, arguments)));
        }
    }
}
