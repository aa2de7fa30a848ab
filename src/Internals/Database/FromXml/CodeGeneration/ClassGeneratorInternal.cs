/*
 * Turns XML schemas into CodeDom classes that XmlSerializer can read. The import compiles all the
 * schemas into one set, then walks the chosen global elements. Each complex type becomes a partial
 * class with a backing field and a property for each child element and attribute, nested complex
 * types are imported as they are met, and the root classes get XmlRoot. Progress is echoed to the
 * caller's writer and kept in a StringWriter, and each import runs on a new instance, so the class
 * names it gives and the text it echoes belong to that one import.
 */
namespace DataAccessLibrary.Internals.Database.FromXml.CodeGeneration
{
    using System;
    using System.CodeDom;
    using System.CodeDom.Compiler;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using DataAccessLibrary.Utility.CodeGeneration;

    /// <summary>
    /// Builds CodeDom classes from XML schemas, as xsd.exe /classes does: a class per complex type
    /// with a property per element and attribute. The schemas are read with XmlSchemaSet.
    /// </summary>
    internal class ClassGeneratorInternal
    {
        #region Singleton members
        private static ClassGeneratorInternal mInstance = new ClassGeneratorInternal();

        public static ClassGeneratorInternal Instance
        {
            get { return mInstance; }
        }
        #endregion

        private StringWriter consoleOut = new StringWriter();
        private CodeNamespace codeNamespace;
        /// <summary>
        /// Complex types already turned into classes, with the class name each got. It stops a type
        /// from being generated twice and holds the names already taken, so that a clash can be
        /// renamed.
        /// </summary>
        private Dictionary<XmlSchemaComplexType, string> generatedTypes = new Dictionary<XmlSchemaComplexType, string>();

        /// <summary>
        /// What the import wrote to the output writer.
        /// </summary>
        internal string ConsoleOutField
        {
            get { return this.consoleOut.ToString(); }
        }

        /// <summary>
        /// Reads the schemas (file paths or schema text) and fills the unit with a class for each
        /// listed global element (all of them when none is listed) of the namespace uri (any when empty).
        /// </summary>
        internal void ImportSchemasAsClassesInternal(TextWriter outputWriter, CodeDomProvider codeProvider, IList<string> xsdSchemas, string @namespace, string uri, CodeGenerationOptions options, IList elements, StringCollection schemaImporterExtensions, out CodeCompileUnit codeCompileUnit, out ClassGeneratorInternal classGeneratorInternal)
        {
            // A fresh instance, handed back through the out parameter, so the class names and
            // echoed text of earlier imports do not carry into this one.
            classGeneratorInternal = new ClassGeneratorInternal();
            XmlSchemaSet schemaSet = new XmlSchemaSet();
            foreach (string xsdSchema in xsdSchemas)
            {
                // A string naming an existing file is read from that path; any other string is
                // parsed as the schema text itself.
                bool isFile = File.Exists(xsdSchema);
                classGeneratorInternal.Echo(outputWriter, "Reading schema " + (isFile ? xsdSchema : "text") + ".");
                schemaSet.Add(null, isFile ? XmlReader.Create(xsdSchema) : XmlReader.Create(new StringReader(xsdSchema)));
            }
            // Compiling fills GlobalElements and each element's ElementSchemaType, which the loop
            // below needs.
            schemaSet.Compile();

            codeCompileUnit = new CodeCompileUnit();
            classGeneratorInternal.codeNamespace = UtilityGenerator.Instance.Namespace(codeCompileUnit, @namespace ?? "");
            foreach (XmlSchemaElement element in schemaSet.GlobalElements.Values)
            {
                // Elements of simple type are skipped, as are elements that the name list or the
                // namespace filter leaves out.
                if ((elements == null || elements.Count == 0 || elements.Contains(element.Name))
                    && (string.IsNullOrEmpty(uri) || uri == element.QualifiedName.Namespace)
                    && element.ElementSchemaType is XmlSchemaComplexType complexType)
                {
                    CodeTypeDeclaration rootClass = classGeneratorInternal.ImportComplexType(outputWriter, complexType, element.Name);
                    // Only root classes get XmlRoot, with the element's name and, when it has one,
                    // its namespace.
                    AddAttribute(rootClass.CustomAttributes, typeof(XmlRootAttribute), element.Name, element.QualifiedName.Namespace);
                }
            }
        }

        private void Echo(TextWriter outputWriter, string text)
        {
            outputWriter?.WriteLine(text);
            this.consoleOut.WriteLine(text);
        }

        private CodeTypeDeclaration ImportComplexType(TextWriter outputWriter, XmlSchemaComplexType complexType, string elementName)
        {
            // An anonymous type takes its element's name. A name already held by another type gets
            // the count of generated types appended: two anonymous types under elements named Item
            // give Item, then Item1.
            string className = complexType.QualifiedName.IsEmpty ? elementName : complexType.QualifiedName.Name;
            if (this.generatedTypes.ContainsValue(className) && !this.generatedTypes.ContainsKey(complexType))
                className += this.generatedTypes.Count;
            // The name is recorded before the content is walked, so an element that refers back to
            // this type finds it in AddParticle and does not import it again.
            this.generatedTypes[complexType] = className;
            this.Echo(outputWriter, "Generating class " + className + ".");
            CodeTypeDeclaration codeClass = ClassOrStructGenerator.Instance.Class(this.codeNamespace, className);
            codeClass.IsPartial = true;

            this.AddParticle(outputWriter, codeClass, complexType.ContentTypeParticle, false);
            foreach (XmlSchemaAttribute attribute in complexType.AttributeUses.Values)
            {
                // Attribute properties take the CLR type of the attribute's simple type.
                CodeMemberProperty property = this.AddProperty(codeClass, UtilityGenerator.Instance.TypeReference(attribute.AttributeSchemaType.Datatype.ValueType), attribute.Name);
                AddAttribute(property.CustomAttributes, typeof(XmlAttributeAttribute), attribute.Name);
            }
            return codeClass;
        }

        private void AddParticle(TextWriter outputWriter, CodeTypeDeclaration codeClass, XmlSchemaParticle particle, bool repeated)
        {
            // Sequence, choice and all groups are walked item by item, and a group that may repeat
            // marks everything inside it as repeated. Particles that are neither groups nor
            // elements add no property.
            if (particle is XmlSchemaGroupBase group)
            {
                foreach (XmlSchemaParticle item in group.Items)
                    this.AddParticle(outputWriter, codeClass, item, repeated || group.MaxOccurs > 1);
            }
            else if (particle is XmlSchemaElement element)
            {
                // An element given by ref= has its name only in the qualified name.
                string name = element.QualifiedName.Name;
                CodeTypeReference type;
                if (element.ElementSchemaType is XmlSchemaComplexType complexType)
                {
                    string className;
                    // A complex type seen before reuses its class. One not seen yet is imported
                    // now, and takes this element's name when it is anonymous.
                    if (!this.generatedTypes.TryGetValue(complexType, out className))
                        className = this.ImportComplexType(outputWriter, complexType, name).Name;
                    type = UtilityGenerator.Instance.TypeReference(className);
                }
                else
                {
                    type = UtilityGenerator.Instance.TypeReference(element.ElementSchemaType.Datatype.ValueType);
                }
                // A repeated element, or one inside a repeated group, becomes a one-dimensional
                // array of its type.
                if (repeated || element.MaxOccurs > 1)
                    type = new CodeTypeReference(type, 1);
                CodeMemberProperty property = this.AddProperty(codeClass, type, name);
                AddAttribute(property.CustomAttributes, typeof(XmlElementAttribute), name);
                // An xs:date is written without its time only when the attribute says so.
                if (element.ElementSchemaType.TypeCode == XmlTypeCode.Date)
                    property.CustomAttributes[property.CustomAttributes.Count - 1].Arguments.Add(new CodeAttributeArgument("DataType", new CodePrimitiveExpression("date")));
            }
        }

        private CodeMemberProperty AddProperty(CodeTypeDeclaration codeClass, CodeTypeReference type, string name)
        {
            // The property reads and writes a field named after it with Field added, so a property
            // Name is kept in NameField.
            string fieldName = name + "Field";
            codeClass.Members.Add(new CodeMemberField(type, fieldName));
            CodeExpression field = new CodeFieldReferenceExpression(ExpressionGenerator.Instance.ThisExpression(), fieldName);
            return PropertyGenerator.Instance.Property(ProxyGenerator.Instance, codeClass, type, name,
                new CodeStatement[] { StatementGenerator.Instance.ReturnAnExpression(default(CodeMemberMethod), field) },
                new CodeStatement[] { StatementGenerator.Instance.AssignementFromExpression(default(CodeMemberMethod), field, new CodePropertySetValueReferenceExpression()) });
        }

        private static void AddAttribute(CodeAttributeDeclarationCollection attributes, Type attributeType, string name, string @namespace = null)
        {
            CodeAttributeDeclaration attribute = new CodeAttributeDeclaration(new CodeTypeReference(attributeType), new CodeAttributeArgument(new CodePrimitiveExpression(name)));
            // The name is always the first positional argument; Namespace is a named argument,
            // added only when it is not empty.
            if (!string.IsNullOrEmpty(@namespace))
                attribute.Arguments.Add(new CodeAttributeArgument("Namespace", new CodePrimitiveExpression(@namespace)));
            attributes.Add(attribute);
        }
    }
}
