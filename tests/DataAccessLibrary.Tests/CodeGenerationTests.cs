/*
 * Checks that generated CodeDom code reads as expected and also compiles. Compile writes each unit
 * to a randomly named DLL in the temp folder, referencing the SqlClient and XML serialization
 * assemblies that the generated code uses. One test builds a class by hand and has Generator add
 * connection, command and parameter code. The other turns an XSD into classes, compiles them,
 * loads the assembly and serializes an instance.
 */
using System.CodeDom;
using CompilerResults = System.CodeDom.Compiler.CompilerResults;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Serialization;
using DataAccessLibrary.Database.DbGenerationUtility;
using DataAccessLibrary.Database.FromXml.CodeGeneration;
using DataAccessLibrary.Utility.CodeGeneration.CodeCompilation;
using Xunit;

namespace DataAccessLibrary.Tests
{
    public class CodeGenerationTests
    {
        private static CompilerResults Compile(CodeCompileUnit unit)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dll");
            return CodeCompiler.Instance.CompileCode(new[] { typeof(SqlCommand).Assembly.Location, typeof(XmlElementAttribute).Assembly.Location },
                CodeCompiler.Instance.Provider, new[] { unit }, path);
        }

        [Fact]
        public void GeneratorEmitsSqlClientConnectionCommandAndParameterThatCompile()
        {
            CodeCompileUnit unit = new CodeCompileUnit();
            CodeNamespace codeNamespace = new CodeNamespace("Generated");
            unit.Namespaces.Add(codeNamespace);
            CodeTypeDeclaration codeClass = new CodeTypeDeclaration("Reader");
            codeNamespace.Types.Add(codeClass);
            CodeMemberMethod method = new CodeMemberMethod { Name = "Read", Attributes = MemberAttributes.Public };
            codeClass.Members.Add(method);

            // The provider name decides which connection, command and parameter classes the
            // generator emits, here those of System.Data.SqlClient.
            Generator.Instance.ConnectionField(codeClass, "System.Data.SqlClient");
            Generator.Instance.ConnectionVariable(method, "System.Data.SqlClient");
            Generator.Instance.CommandVariable(method, "System.Data.SqlClient", "command");
            method.Statements.Add(Generator.Instance.ParameterAddToCommand("System.Data.SqlClient", "command", "Id", new CodePrimitiveExpression(5)));

            string code = CodeCompiler.Instance.GenerateCodeAsString(CodeCompiler.Instance.Provider, unit);
            Assert.Contains("System.Data.SqlClient.SqlConnection connection", code);
            Assert.Contains("System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand();", code);
            // The parameter name "Id" comes out as "@WId": the generator puts both the @ sign and
            // a W in front of the name.
            Assert.Contains("command.Parameters.Add(new System.Data.SqlClient.SqlParameter(\"@WId\", 5));", code);
            // An empty error list means the emitted code compiled against the referenced
            // assemblies.
            Assert.Empty(Compile(unit).Errors);
        }

        [Fact]
        public void ClassGeneratorTurnsAnXsdIntoClassesWithTypedProperties()
        {
            const string xsd = @"<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'>
  <xs:element name='customer'>
    <xs:complexType>
      <xs:sequence>
        <xs:element name='name' type='xs:string' />
        <xs:element name='birthDate' type='xs:date' />
        <xs:element ref='note' />
        <xs:element name='order' maxOccurs='unbounded'>
          <xs:complexType><xs:attribute name='amount' type='xs:decimal' /></xs:complexType>
        </xs:element>
      </xs:sequence>
    </xs:complexType>
  </xs:element>
  <xs:element name='note' type='xs:string' />
</xs:schema>";
            StringWriter output = new StringWriter();
            CodeCompileUnit unit;
            // The generated code is written to output as well as returned, and the assertions on
            // echoed compare the two.
            string echoed = ClassGenerator.Instance.ImportSchemasAsClasses(output, CodeCompiler.Instance.Provider, new List<string> { xsd }, out unit);

            string code = CodeCompiler.Instance.GenerateCodeAsString(CodeCompiler.Instance.Provider, unit);
            Assert.Contains("public partial class customer", code);
            Assert.Contains("public string name", code);
            Assert.Contains("public System.DateTime birthDate", code);
            // order may occur many times, so it becomes an array of its own order class, whose
            // decimal attribute becomes the amount property.
            Assert.Contains("public order[] order", code);
            Assert.Contains("public decimal amount", code);
            Assert.Contains("class order", echoed);
            Assert.Equal(output.ToString(), echoed);
            // The note element, brought in through ref, still becomes a string property.
            Assert.Contains("public string note", code);
            CompilerResults compiled = Compile(unit);
            Assert.Empty(compiled.Errors);

            // The classes write what the schema takes: a date without its time.
            System.Type customer = System.Reflection.Assembly.LoadFrom(compiled.PathToAssembly).GetType("customer");
            object instance = System.Activator.CreateInstance(customer);
            customer.GetProperty("birthDate").SetValue(instance, new System.DateTime(1987, 5, 20));
            StringWriter xml = new StringWriter();
            new XmlSerializer(customer).Serialize(xml, instance);
            Assert.Contains("<birthDate>1987-05-20</birthDate>", xml.ToString());
        }
    }
}
