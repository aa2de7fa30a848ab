/*
 * Small factories that create CodeDom members and attach each one to its container at once: a
 * class to a namespace, and fields, properties and attributes to a class. Each returns the new
 * member, so the caller can adjust it further.
 */
using System.CodeDom;

namespace DataAccessLibrary.Utility.CodeGeneration
{
    /// <summary>
    /// Public fields of a generated type.
    /// </summary>
    public class FieldGenerator
    {
        internal FieldGenerator()
        {
        }

        public static FieldGenerator Instance { get; } = new FieldGenerator();

        public CodeMemberField Field(ProxyGenerator proxyGenerator, CodeTypeDeclaration declaringType, CodeTypeReference fieldType, string name)
        {
            // The field is created without an initializer; one can be set on the returned field.
            var field = new CodeMemberField(fieldType, name) { Attributes = MemberAttributes.Public };
            declaringType.Members.Add(field);
            return field;
        }
    }

    /// <summary>
    /// Public properties of a generated type, with the statements of their accessors.
    /// </summary>
    public class PropertyGenerator
    {
        internal PropertyGenerator()
        {
        }

        public static PropertyGenerator Instance { get; } = new PropertyGenerator();

        public CodeMemberProperty Property(ProxyGenerator proxyGenerator, CodeTypeDeclaration declaringType, CodeTypeReference propertyType, string name, CodeStatement[] getStatements, CodeStatement[] setStatements)
        {
            // Final keeps the property non-virtual; without it, CodeDom's C# output declares a
            // public property as virtual.
            var property = new CodeMemberProperty { Name = name, Type = propertyType, Attributes = MemberAttributes.Public | MemberAttributes.Final };
            // A null statement array means no accessor, while an empty array gives an empty
            // accessor, so null setStatements make a read-only property.
            property.HasGet = getStatements != null;
            property.GetStatements.AddRange(getStatements ?? new CodeStatement[0]);
            property.HasSet = setStatements != null;
            property.SetStatements.AddRange(setStatements ?? new CodeStatement[0]);
            declaringType.Members.Add(property);
            return property;
        }
    }

    /// <summary>
    /// Public classes of a generated namespace.
    /// </summary>
    public class ClassOrStructGenerator
    {
        internal ClassOrStructGenerator()
        {
        }

        public static ClassOrStructGenerator Instance { get; } = new ClassOrStructGenerator();

        public CodeTypeDeclaration Class(CodeNamespace codeNamespace, string name)
        {
            // Declares a public class in the namespace; its members are added by the generators
            // above.
            var type = new CodeTypeDeclaration(name) { IsClass = true, TypeAttributes = System.Reflection.TypeAttributes.Public };
            codeNamespace.Types.Add(type);
            return type;
        }
    }

    /// <summary>
    /// Attributes of a generated type: [Name(arguments)].
    /// </summary>
    public class AttributeGenerator
    {
        internal AttributeGenerator()
        {
        }

        public static AttributeGenerator Instance { get; } = new AttributeGenerator();

        public CodeAttributeDeclaration CodeAttribute(CodeTypeDeclaration type, string attributeTypeName, params object[] arguments)
        {
            var attribute = new CodeAttributeDeclaration(new CodeTypeReference(attributeTypeName));
            // A null argument array yields one null argument: CodeAttribute(t, "X", null) declares
            // [X(null)], while CodeAttribute(t, "X") declares [X()].
            foreach (object argument in arguments ?? new object[] { null })
            {
                // Each argument becomes a positional literal, so ("Customer", 3) gives
                // [X("Customer", 3)].
                attribute.Arguments.Add(new CodeAttributeArgument(new CodePrimitiveExpression(argument)));
            }
            type.CustomAttributes.Add(attribute);
            return attribute;
        }
    }
}
