/*
 * Builds a small wrapper class at runtime for a foreign key whose target is a list or array type,
 * compiles it to a temporary DLL and returns the compiled type. CreateCustomTypeForArrayProcessing
 * assembles the CodeDOM unit through the shared generator helpers. It then calls GenerateCode,
 * which references the assemblies loaded in the current AppDomain plus the extra ones passed in.
 * GenerateCode returns null when the DLL was built, and the DLL is then loaded. Otherwise the
 * compiler errors and a numbered listing of the generated source are thrown as one exception.
 */
namespace DataAccessLibrary.Database.FromXml.CodeGeneration
{
    using System;
    using System.CodeDom;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Text;
    using CoreLibrary.Logging;
    using DataAccessLibrary.Database.FromXml.MergeTableUtility;
    using DataAccessLibrary.Model.Models.Attributes;
    using DataAccessLibrary.Model.Models.Enumerations;
    using DataAccessLibrary.Utility.Base;
    using DataAccessLibrary.Utility.CodeGeneration;
    using DataAccessLibrary.Utility.CodeGeneration.CodeCompilation;
    using CodeCompiler = DataAccessLibrary.Utility.CodeGeneration.CodeCompilation.CodeCompiler;
    using DataAccessLibrary.Utility.HelperClasses;
    using DataAccessLibrary.Utility.Reflection;

    class CustomArrayTypeGenerator
    {
        #region Singleton members
        private static CustomArrayTypeGenerator mInstance = new CustomArrayTypeGenerator();

        public static CustomArrayTypeGenerator Instance
        {
            get { return mInstance; }
        }
        #endregion

        /// <summary>
        /// Returns the first type in the freshly compiled assembly. The class gets two members: one
        /// typed as sourceType and named after it, and one typed as the target list class.
        /// Depending on useProperties, both are fields or both are properties whose getters return
        /// null.
        /// </summary>
        public Type CreateCustomTypeForArrayProcessing(bool useProperties, Type sourceType, ForeignKeyAttribute foreignKeyAttribute, out string targetTableTypePropertyName)
        {
            // Retrieve Foreign table name
            targetTableTypePropertyName = foreignKeyAttribute.TargetTableTypePropertyName;

            // ForeignKey mapping specifies the a list (of [] or Collection).
            // Create a class which wrap it.
            CodeCompileUnit unit = new CodeCompileUnit();
            // Kept in step with unit.ReferencedAssemblies: the names feed the unit, while the
            // Assembly objects go to GenerateCode, which rebuilds the unit's references from them.
            List<Assembly> assemblyList = new List<Assembly>();

            unit.ReferencedAssemblies.Add(typeof(DateTime).Assembly.FullName);
            unit.ReferencedAssemblies.Add(typeof(System.Xml.NameTable).Assembly.FullName);

            Type targetTableType = foreignKeyAttribute.TargetTableType;
            unit.ReferencedAssemblies.Add(targetTableType.Assembly.FullName);

            assemblyList.Add(typeof(DateTime).Assembly);
            assemblyList.Add(typeof(System.Xml.NameTable).Assembly);
            assemblyList.Add(targetTableType.Assembly);

            // The source type's assembly is added only when its name is not already referenced, so
            // one assembly is not listed twice.
            if (!unit.ReferencedAssemblies.Contains(sourceType.Assembly.FullName))
            {
                unit.ReferencedAssemblies.Add(sourceType.Assembly.FullName);
                assemblyList.Add(sourceType.Assembly);
            }

            string className;
            CodeNamespace exampleNamespac = UtilityGenerator.Instance.Namespace(unit, "TemporaryAssembly");

            // For an array type the list name gets a List suffix, e.g. Order[] becomes OrderList,
            // possibly reshaped by excluded words.
            string listTypeName = new MergeTableFromObjectUtility().GetListTypeName(targetTableType);

            // When the list name ends in ListType or List, the member is named after the element
            // type without brackets: Order[] gives a member Order in a class OrderList. Otherwise
            // the member takes the list name itself.
            if (listTypeName.EndsWith("ListType") || listTypeName.EndsWith("List"))
                className = targetTableType.Name.Replace("[]", "");
            else
                className = listTypeName;

            UtilityGenerator.Instance.AddImport(exampleNamespac, sourceType.Namespace);
            UtilityGenerator.Instance.Imports(exampleNamespac);

            CodeTypeDeclaration dynamicClass = ClassOrStructGenerator.Instance.Class(exampleNamespac, listTypeName);

            // The generated class carries the foreign key's target table name in a TableName
            // attribute.
            AttributeGenerator.Instance.CodeAttribute(dynamicClass, "DataAccessLibrary.DataAccess.Attributes.TableName", foreignKeyAttribute.TargetTable);

            if (useProperties)
            {
                PropertyGenerator.Instance.Property(ProxyGenerator.Instance, dynamicClass, UtilityGenerator.Instance.TypeReference(sourceType), sourceType.Name,
                    new CodeStatement[] { StatementGenerator.Instance.ReturnAnExpression(default(CodeMemberMethod), ExpressionGenerator.Instance.NullExpression()) }, new CodeStatement[0]);

                // The member type is qualified with the target type's namespace when it has one; a
                // type in the global namespace is referenced by its bare name.
                PropertyGenerator.Instance.Property(ProxyGenerator.Instance, dynamicClass, UtilityGenerator.Instance.TypeReference((targetTableType.Namespace == null ? "" : targetTableType.Namespace + ".") + className), className,
                    new CodeStatement[] { StatementGenerator.Instance.ReturnAnExpression(default(CodeMemberMethod), ExpressionGenerator.Instance.NullExpression()) }, new CodeStatement[0]);
            }
            else
            {
                FieldGenerator.Instance.Field(ProxyGenerator.Instance, dynamicClass, UtilityGenerator.Instance.TypeReference(sourceType), sourceType.Name);

                FieldGenerator.Instance.Field(ProxyGenerator.Instance, dynamicClass, UtilityGenerator.Instance.TypeReference((targetTableType.Namespace == null ? "" : targetTableType.Namespace + ".") + className), className);
            }

            // The DLL path is a fresh temporary file name, so each call compiles to its own file.
            string path = TemporaryFileUtility.Instance.GetTemporaryFileName(".dll");
            CodeCompiler codeCompiler = CodeCompiler.Instance;
            // The shared compiler is switched to the C# provider before its Provider is read, and
            // the setting stays on the shared instance after this call.
            codeCompiler.ProviderType = CodeGenerationProviderType.CSharpCodeProvider;
            CodeDomProvider codeDomProvider = codeCompiler.Provider;
            CompilerResults compilerResults = this.GenerateCode(codeDomProvider, unit, path, assemblyList.ToArray());

            // A non-null result from GenerateCode means the build had errors.
            if (compilerResults != null)
            {
                // Error processing file
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append("Errors encountered while building " + className + " into " + compilerResults.PathToAssembly + ": \r\n\n");
                foreach (CompilerError error in compilerResults.Errors)
                {
                    stringBuilder.Append(error + "\r\n");
                }
                // The generated source is listed line by line, each with a four-wide line number,
                // so the compiler errors can be matched to it.
                string[] codeLines = codeCompiler.GenerateCodeAsString(codeDomProvider, unit).Split(new char[] { '\n' });
                // Width of the column ruler: at least 80, and rounded up to a multiple of ten for
                // any longer line. A 93-character line gives 90 and then 100, while exactly 110
                // stays 110. The width only grows as lines are read, so later rulers can be wider.
                int maximumLen = 80;
                for (int j = 0; j < codeLines.Length; j++)
                {
                    string codeLine = codeLines[j];
                    if (codeLine.Length > maximumLen)
                    {
                        maximumLen = codeLine.Length / 10 * 10;
                        if (codeLine.Length != maximumLen)
                        {
                            maximumLen += 10;
                        }
                    }
                    if ((j % 20) == 0)
                    {
                        string markRow = "     |";
                        for (int m = 0; m < maximumLen / 10; m++)
                        {
                            markRow += (m * 10).ToString().PadRight(10);
                        }
                        stringBuilder.AppendLine(markRow);
                    }
                    stringBuilder.AppendFormat("{0}: {1}\n", string.Format("{0}", j).PadLeft(4), codeLine);
                }
                throw new ExceptionThrower().CreateException(stringBuilder.ToString());
            }
            else
            {
                // Assembly compilation goes fine
                Assembly assembly = new TemporaryAssemblyLoader().LoadTemporaryAssembly(path, false);
                // The generated unit declares a single class, so the first type of the loaded
                // assembly is taken as the wrapper.
                Type customArrayType = (Type)assembly.GetTypes()[0];
                return customArrayType;
            }
        }

        /// <summary>
        /// Compiles the unit against the current AppDomain's assemblies plus otherAssembly,
        /// replacing whatever references the unit held before.
        /// </summary>
        public CompilerResults GenerateCode(CodeDomProvider codeDomProvider, CodeCompileUnit unit, string outputFileName, params Assembly[] otherAssembly)
        {
            // Returns null on success and the results only when they hold errors; an exception is
            // logged and thrown.
            if (otherAssembly == null)
                otherAssembly = new Assembly[0];

            CompilerResults compilerResults = null;

            try
            {
                CodeCompileUnit[] compileUnits = new CodeCompileUnit[] { unit };

                Assembly[] asses = AppDomain.CurrentDomain.GetAssemblies();

                // Slots are indexed by position: loaded assemblies fill the first part and the
                // extra assemblies fill the rest. Slots for assemblies whose full name contains
                // "System, Version=" or "System.Data, Version=" stay null and are skipped below.
                string[] assemblies = new string[asses.Length + otherAssembly.Length];
                for (int i = 0; i < asses.Length; i++)
                {
                    if (!asses[i].FullName.Contains("System, Version=") && !asses[i].FullName.Contains("System.Data, Version="))
                    {
                        assemblies[i] = asses[i].Location;
                    }
                }

                for (int i = 0; i < otherAssembly.Length; i++)
                {
                    if (!otherAssembly[i].FullName.Contains("System, Version=") && !otherAssembly[i].FullName.Contains("System.Data, Version="))
                    {
                        assemblies[i + asses.Length] = otherAssembly[i] != null ? otherAssembly[i].Location : "";
                    }
                }

                // The unit's references are cleared and rebuilt from the path list without nulls
                // or duplicates. The names the caller added therefore give way to file locations.
                unit.ReferencedAssemblies.Clear();
                foreach (string ass in assemblies)
                {
                    if (ass != null && !unit.ReferencedAssemblies.Contains(ass))
                        unit.ReferencedAssemblies.Add(ass);
                }
                // The same path array, nulls included, goes to the compiler as its reference list.
                compilerResults = CodeCompiler.Instance.CompileCode(assemblies, codeDomProvider, compileUnits, outputFileName);

                // Warnings are also kept in Errors, so a build that produced only warnings is
                // returned as failed too.
                if (compilerResults != null && compilerResults.Errors.Count > 0)
                {
                    // Error processing file
                    return compilerResults;
                }
                else
                {
                    // Assembly compilation goes fine
                    return null;
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and passed on, as null would read as a built assembly.
                LoggerFactory.Instance.GetLogger().Error(e.ToString());
                throw;
            }
        }
    }
}
