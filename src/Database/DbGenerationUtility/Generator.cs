/*
 * Builds CodeDOM pieces for generated data-access code by delegating to an internal generator for
 * a given provider name: command and connection variables, a connection field and parameter
 * additions. The CommandVariable overload that takes a method also appends the built statement to
 * that method.
 */
using System.CodeDom;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Internals.Database.DbGenerationUtility;
using DataAccessLibrary.Utility.CodeGeneration;

namespace DataAccessLibrary.Database.DbGenerationUtility
{
    public class Generator
    {
        internal Generator()
        {
        }

		public static Generator Instance { get; } = new Generator();

        public CodeStatement CommandVariable(string providerName, string commandName)
        {
            return GeneratorInternal.Instance.CommandVariableInternal(providerName, commandName);
        }

        public CodeStatement CommandVariable(CodeMemberMethod method, string providerName, string commandName)
        {
            // The statement is built first, and the same object is both appended to the method and
            // returned to the caller.
            CodeStatement result = CommandVariable(providerName, commandName);

            UtilityGenerator.Instance.AddStatement(method, result);
            return result;
        }

        public CodeMemberField ConnectionField(CodeTypeDeclaration codeTypeDeclaration, string providerName)
        {
            return GeneratorInternal.Instance.ConnectionFieldInternal(codeTypeDeclaration, providerName);
        }

        public CodeStatement ConnectionVariable(CodeMemberMethod method, string providerName)
        {
            // Passing null as the initial value leaves the choice of initializer to the internal
            // generator.
            return ConnectionVariable(method, providerName, null);
        }

        public CodeStatement ConnectionVariable(CodeMemberMethod method, string providerName,
            CodeExpression initialValueExpression)
        {
            return GeneratorInternal.Instance.ConnectionVariableInternal(method, providerName,
                initialValueExpression);
        }

        public CodeStatement ParameterAddToCommand(string providerName, string commandName,
            string parameterAssocietedField, CodeExpression value)
        {
            return GeneratorInternal.Instance.ParameterAddToCommandInternal(providerName, commandName, parameterAssocietedField, value);
        }
    }
}
