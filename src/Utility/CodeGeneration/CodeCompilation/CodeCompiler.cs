/*
 * Turns CodeDom compile units into C# text with the CodeDom provider, then parses that text with
 * Roslyn and emits a DLL. Error diagnostics are reported back as CodeDom CompilerResults, so
 * callers can read them the CodeDom way. Provider returns a new C# CodeDom provider on each read.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CSharp;
using DataAccessLibrary.Model.Models.Enumerations;

namespace DataAccessLibrary.Utility.CodeGeneration.CodeCompilation
{
    /// <summary>
    /// Renders CodeDom units as source and compiles them. CodeDom's own compiler exists on .NET
    /// Framework only, so the source is compiled with Roslyn.
    /// </summary>
    public class CodeCompiler
    {
        internal CodeCompiler()
        {
        }

        public static CodeCompiler Instance { get; } = new CodeCompiler();

        public CodeGenerationProviderType ProviderType { get; set; }

        public CodeDomProvider Provider
        {
            get { return new CSharpCodeProvider(); }
        }

        public string GenerateCodeAsString(CodeDomProvider provider, CodeCompileUnit unit)
        {
            using (var writer = new StringWriter())
            {
                // "C" bracing puts braces on their own lines; it changes only the layout of the
                // text Roslyn parses.
                provider.GenerateCodeFromCompileUnit(unit, writer, new CodeGeneratorOptions { BracingStyle = "C" });
                return writer.ToString();
            }
        }

        /// <summary>
        /// Compiles the units into a library at outputPath, against the given assemblies and the
        /// framework's; errors are in the result's Errors.
        /// </summary>
        public CompilerResults CompileCode(string[] referencedAssemblyPaths, CodeDomProvider provider, CodeCompileUnit[] units, string outputPath)
        {
            var results = new CompilerResults(new TempFileCollection()) { PathToAssembly = outputPath };
            // The .NET host sets TRUSTED_PLATFORM_ASSEMBLIES to the framework's assembly paths,
            // joined by the platform path separator. When it is absent, the split yields one empty
            // entry, which is filtered out below.
            var references = new List<string>(((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") ?? "").Split(Path.PathSeparator));
            // The caller's paths and each unit's ReferencedAssemblies are appended after the
            // framework list.
            references.AddRange((referencedAssemblyPaths ?? new string[0]).Concat(units.SelectMany(u => u.ReferencedAssemblies.Cast<string>())));
            // Missing paths are dropped, and when two paths end in the same file name only the
            // first is kept. Because the framework list comes first, a framework System.Data.dll
            // wins over a caller's copy with that name.
            CSharpCompilation compilation = CSharpCompilation.Create(
                Path.GetFileNameWithoutExtension(outputPath),
                units.Select(unit => CSharpSyntaxTree.ParseText(GenerateCodeAsString(provider, unit))),
                references.Where(r => !string.IsNullOrEmpty(r) && File.Exists(r)).Distinct(StringComparer.OrdinalIgnoreCase)
                          .GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).Select(g => MetadataReference.CreateFromFile(g.First())),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            Microsoft.CodeAnalysis.Emit.EmitResult emitted = compilation.Emit(outputPath);
            foreach (Diagnostic diagnostic in emitted.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error))
            {
                FileLinePositionSpan position = diagnostic.Location.GetLineSpan();
                // Roslyn positions are zero-based and CodeDom's are one-based, so the first
                // character of the first line is reported as 1,1. Only errors are copied; warnings
                // are not.
                results.Errors.Add(new CompilerError(position.Path, position.StartLinePosition.Line + 1, position.StartLinePosition.Character + 1, diagnostic.Id, diagnostic.GetMessage()));
            }
            // On a failed emit, any file at outputPath is removed, so callers find no assembly
            // from the failed compile.
            if (!emitted.Success && File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }
            return results;
        }
    }
}
