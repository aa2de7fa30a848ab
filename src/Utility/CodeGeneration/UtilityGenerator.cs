/*
 * Helpers that build a CodeDom compile unit step by step: Namespace creates a namespace and adds
 * it to the unit, and imports are then added to that namespace. Type references and method
 * statements are made for the code inside it. The class keeps no state, so its one shared instance
 * can be called in any order once a namespace exists.
 */
using System;
using System.CodeDom;

namespace DataAccessLibrary.Utility.CodeGeneration
{
    /// <summary>
    /// Namespaces, imports, type references and statements of a CodeDom unit.
    /// </summary>
    public class UtilityGenerator
    {
        internal UtilityGenerator()
        {
        }

        public static UtilityGenerator Instance { get; } = new UtilityGenerator();

        public CodeNamespace Namespace(CodeCompileUnit unit, string name)
        {
            var codeNamespace = new CodeNamespace(name);
            unit.Namespaces.Add(codeNamespace);
            return codeNamespace;
        }

        public void AddImport(CodeNamespace codeNamespace, string name)
        {
            // A null or empty name adds no import, so callers can pass an optional namespace
            // without checking it.
            if (!string.IsNullOrEmpty(name))
            {
                codeNamespace.Imports.Add(new CodeNamespaceImport(name));
            }
        }

        /// <summary>
        /// The standard imports: System, System.Collections.Generic, System.Data.
        /// </summary>
        public void Imports(CodeNamespace codeNamespace)
        {
            AddImport(codeNamespace, "System");
            AddImport(codeNamespace, "System.Collections.Generic");
            AddImport(codeNamespace, "System.Data");
        }

        public CodeTypeReference TypeReference(Type type)
        {
            return new CodeTypeReference(type);
        }

        public CodeTypeReference TypeReference(string typeName)
        {
            return new CodeTypeReference(typeName);
        }

        public CodeStatement AddStatement(CodeMemberMethod method, CodeStatement statement)
        {
            // With a null method the statement is still returned but is added nowhere.
            method?.Statements.Add(statement);
            return statement;
        }
    }
}
