/*
 * Exposes one shared instance whose ImportSchemasAsClasses overloads turn a list of XML schema
 * inputs into a CodeDOM compile unit. The two shorter overloads fill in defaults (no namespace, an
 * empty URI, no generation options, and empty element and extension collections) and forward to
 * the full overload. The full overload hands everything to ClassGeneratorInternal and returns the
 * text that object gathered in ConsoleOutField.
 */
namespace DataAccessLibrary.Database.FromXml.CodeGeneration
{
    using DataAccessLibrary.Internals.Database.FromXml.CodeGeneration;
    using System.CodeDom;
    using System.CodeDom.Compiler;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Xml.Serialization;

    public class ClassGenerator
    {
        #region Singleton members
        /// <summary>
        /// Created once, when the class is first used. All callers share it through Instance, and
        /// the internal constructor keeps code outside the assembly from making others.
        /// </summary>
        private static ClassGenerator mInstance = new ClassGenerator();

        public static ClassGenerator Instance
        {
            get { return mInstance; }
        }
        #endregion

        #region Instance members
        /// <summary>
        /// Default constructor
        /// </summary>
        internal ClassGenerator() { }

        /// <summary>
        /// Starting point to generate classes from Xml Schema
        /// </summary>
        /// <param name="codeProvider"></param>
        /// <param name="xsdSchemas"></param>
        /// <param name="codeCompileUnit"></param>
        /// <returns></returns>
        public string ImportSchemasAsClasses(CodeDomProvider codeProvider, IList<string> xsdSchemas, out CodeCompileUnit codeCompileUnit)
        {
            // Same defaults as the overload below, except that the writer passed on is null.
            return ImportSchemasAsClasses(null, codeProvider, xsdSchemas, null, "", CodeGenerationOptions.None, new StringCollection(), new StringCollection(), out codeCompileUnit);
        }

        /// <summary>
        /// Starting point to generate classes from Xml Schema with text writer to console output
        /// </summary>
        /// <param name="outputWriter"></param>
        /// <param name="codeProvider"></param>
        /// <param name="xsdSchemas"></param>
        /// <param name="codeCompileUnit"></param>
        /// <returns></returns>
        public string ImportSchemasAsClasses(TextWriter outputWriter, CodeDomProvider codeProvider, IList<string> xsdSchemas, out CodeCompileUnit codeCompileUnit)
        {
            return ImportSchemasAsClasses(outputWriter, codeProvider, xsdSchemas, null, "", CodeGenerationOptions.None, new StringCollection(), new StringCollection(), out codeCompileUnit);
        }

        public string ImportSchemasAsClasses(TextWriter outputWriter, CodeDomProvider codeProvider, IList<string> xsdSchemas, string @namespace, string uri, CodeGenerationOptions options, IList elements, StringCollection schemaImporterExtensions, out CodeCompileUnit codeCompileUnit)
        {
            ClassGeneratorInternal classGeneratorInternal;

            // The internal generator hands back the object that did the work through its last out
            // parameter. The compile unit and the returned message text therefore both come from
            // this one call.
            ClassGeneratorInternal.Instance.ImportSchemasAsClassesInternal(outputWriter, codeProvider, xsdSchemas, @namespace, uri, options, elements, schemaImporterExtensions, out codeCompileUnit, out classGeneratorInternal);
            return classGeneratorInternal.ConsoleOutField;
        }
        #endregion
    }
}
