/*
 * Builds CodeDOM pieces for generated data-access code, chosen by ADO.NET provider invariant name.
 * Each method maps System.Data.SqlClient, System.Data.OleDb and System.Data.Odbc to their concrete
 * command, connection or parameter types. Any other name registered in
 * DataBase.Instance.AddedProviders gets its type by creating an object from
 * DataBase.Instance.Factory and reading its runtime type. A null or unknown name leaves the type
 * unset. The pieces are assembled through UtilityGenerator, StatementGenerator,
 * ExpressionGenerator and FieldGenerator.
 */
namespace DataAccessLibrary.Internals.Database.DbGenerationUtility
{
    using System.CodeDom;
    using System.Data.Common;
    using System.Data.Odbc;
    using System.Data.OleDb;
    using System.Data.SqlClient;
    using DataAccessLibrary.DataAccess;
    using global::DataAccessLibrary.Utility.CodeGeneration;
    using global::DataAccessLibrary.Utility.Reflection;

    /// <summary>
    /// A single shared instance is reached through Instance; the private constructor prevents any
    /// other.
    /// </summary>
    internal class GeneratorInternal
    {
        private GeneratorInternal()
        {
        }

        public static GeneratorInternal Instance { get; } = new GeneratorInternal();

        /// <summary>
        /// Declares a variable named commandName of the provider's command type, initialized by
        /// constructing that type without arguments.
        /// </summary>
        internal CodeVariableDeclarationStatement CommandVariableInternal(string providerName, string commandName)
        {
            CodeTypeReference commandType = null;
            if (providerName == "System.Data.SqlClient")
            {
                commandType = UtilityGenerator.Instance.TypeReference(typeof (SqlCommand));
            }
            else if (providerName == "System.Data.OleDb")
            {
                commandType = UtilityGenerator.Instance.TypeReference(typeof(OleDbCommand));
            }
            else if (providerName == "System.Data.Odbc")
            {
                commandType = UtilityGenerator.Instance.TypeReference(typeof(OdbcCommand));
            }
            else if (providerName != null && DataBase.Instance.AddedProviders.ContainsKey(providerName))
            {
                // The type comes from whatever factory DataBase.Instance.Factory currently holds,
                // not from one looked up by providerName, so that factory must already match the
                // registered provider. The created command is used only for its type.
                DbCommand command = DataBase.Instance.Factory.CreateCommand();
                if (command != null)
                {
                    commandType = UtilityGenerator.Instance.TypeReference(command.GetType());
                }
            }
            // For a null or unknown provider, commandType is still null here and is passed on as
            // it is.
            CodeVariableDeclarationStatement commandVariable = StatementGenerator.Instance.Variable(null, commandType, commandName);
            commandVariable.InitExpression = ExpressionGenerator.Instance.ObjectInstantiation(commandType);
            return commandVariable;
        }

        /// <summary>
        /// Adds a connection field to codeTypeDeclaration. Built-in providers get a
        /// CodeTypeReference constructed directly; added providers get one from UtilityGenerator.
        /// </summary>
        internal CodeMemberField ConnectionFieldInternal(CodeTypeDeclaration codeTypeDeclaration, string providerName)
        {
            CodeTypeReference connectionType = null;
            if (providerName == "System.Data.SqlClient")
            {
                connectionType = new CodeTypeReference(typeof (SqlConnection));
            }
            else if (providerName == "System.Data.OleDb")
            {
                connectionType = new CodeTypeReference(typeof (OleDbConnection));
            }
            else if (providerName == "System.Data.Odbc")
            {
                connectionType = new CodeTypeReference(typeof (OdbcConnection));
            }
            else if (providerName != null && DataBase.Instance.AddedProviders.ContainsKey(providerName))
            {
                // As with commands, the current factory supplies the type, so it must belong to
                // the registered provider.
                DbConnection connection = DataBase.Instance.Factory.CreateConnection();
                if (connection != null)
                {
                    connectionType = UtilityGenerator.Instance.TypeReference(connection.GetType());
                }
            }

            // The field is named "connection".
            return FieldGenerator.Instance.Field(ProxyGenerator.Instance, codeTypeDeclaration, connectionType, "connection");
        }

        /// <summary>
        /// Declares a connection variable, appends it to method's statements, and also returns it
        /// so the caller can refer to it.
        /// </summary>
        internal CodeVariableDeclarationStatement ConnectionVariableInternal(CodeMemberMethod method, string providerName, CodeExpression initialValueExpression)
        {
            CodeTypeReference connectionType = null;
            if (providerName == "System.Data.SqlClient")
            {
                connectionType = UtilityGenerator.Instance.TypeReference(typeof (SqlConnection));
            }
            else if (providerName == "System.Data.OleDb")
            {
                connectionType = UtilityGenerator.Instance.TypeReference(typeof (OleDbConnection));
            }
            else if (providerName == "System.Data.Odbc")
            {
                connectionType = UtilityGenerator.Instance.TypeReference(typeof (OdbcConnection));
            }
            else if (providerName != null && DataBase.Instance.AddedProviders.ContainsKey(providerName))
            {
                DbConnection connection = DataBase.Instance.Factory.CreateConnection();
                if (connection != null)
                {
                    connectionType = UtilityGenerator.Instance.TypeReference(connection.GetType());
                }
            }

            // The variable is named "connection".
            CodeVariableDeclarationStatement variable = StatementGenerator.Instance.Variable(null, connectionType, "connection");
            // With no initial expression, the variable is initialized by constructing the
            // connection type without arguments.
            variable.InitExpression = initialValueExpression ?? ExpressionGenerator.Instance.ObjectInstantiation(connectionType);

            UtilityGenerator.Instance.AddStatement(method, variable);
            return variable;
        }

        internal CodeStatement ParameterAddToCommandInternal(string providerName, string commandName, string parameterAssocietedField, CodeExpression value)
        {
            string parameterTypeString = null;
            string parameterName = null;
            if (providerName == "System.Data.SqlClient")
            {
                parameterTypeString = "System.Data.SqlClient.SqlParameter";
                parameterName = "@W" + parameterAssocietedField;
            }
            else if (providerName == "System.Data.OleDb")
            {
                parameterTypeString = "System.Data.OleDb.OleDbParameter";
                parameterName = "?";
            }
            else if (providerName == "System.Data.Odbc")
            {
                parameterTypeString = "System.Data.Odbc.OdbcParameter";
                parameterName = "?";
            }
            else if (providerName != null && DataBase.Instance.AddedProviders.ContainsKey(providerName))
            {
                DbParameter parameter = DataBase.Instance.Factory.CreateParameter();
                if (parameter != null)
                {
                    parameterTypeString = parameter.GetType().FullName;
                }

                // The prefix comes from the registered provider entry, while the parameter type
                // comes from the current factory.
                parameterName = DataBase.Instance.AddedProviders[providerName].ParameterPrefix + "W" + parameterAssocietedField;
            }

            // For a null or unknown provider, parameterTypeString and parameterName both stay null
            // and go into the emitted expression as null.
            CodeStatement codeStatement;

            // The name is emitted as a string literal, as the parameter constructors take it.
            if (value != null)
            {
                // With a value, the constructor call takes two arguments, the name and the value.
                codeStatement =
                    new CodeExpressionStatement(
                        ExpressionGenerator.Instance.MethodInvocation(
                            ExpressionGenerator.Instance.PropertyReferenceExpression(
                                ExpressionGenerator.Instance.VariableReferenceExpression(commandName), "Parameters"),
                            "Add", ExpressionGenerator.Instance.ObjectInstantiation(
                                UtilityGenerator.Instance.TypeReference(parameterTypeString),
                                ExpressionGenerator.Instance.ValueExpression(parameterName), value)));
            }
            else
            {
                // Without a value, only the name is passed to the constructor.
                codeStatement =
                    new CodeExpressionStatement(
                        ExpressionGenerator.Instance.MethodInvocation(
                            ExpressionGenerator.Instance.PropertyReferenceExpression(
                                ExpressionGenerator.Instance.VariableReferenceExpression(commandName), "Parameters"),
                            "Add", ExpressionGenerator.Instance.ObjectInstantiation(
                                UtilityGenerator.Instance.TypeReference(parameterTypeString),
                                ExpressionGenerator.Instance.ValueExpression(parameterName))));
            }
            return codeStatement;
        }
    }
}
