// Prints a project's distinct compiler errors, those in method bodies included: csc leaves
// method bodies unchecked while declaration errors remain, so its own count would rise as they
// go. Run after the project has been built once (its XAML's generated code must exist).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

var project = Path.GetFullPath(args[0]);
var psi = new ProcessStartInfo("dotnet", $"msbuild \"{project}\" -nologo -t:FindReferenceAssembliesForReferences -getItem:ReferencePathWithRefAssemblies -getItem:Compile -getProperty:DefineConstants -getProperty:AssemblyName -getProperty:IntermediateOutputPath") { RedirectStandardOutput = true };
var msbuild = Process.Start(psi);
var output = msbuild.StandardOutput.ReadToEnd();
msbuild.WaitForExit();
var root = JsonDocument.Parse(output.Substring(output.IndexOf("\n{") + 1)).RootElement;
var properties = root.GetProperty("Properties");
var items = root.GetProperty("Items");
var intermediate = Path.Combine(Path.GetDirectoryName(project), properties.GetProperty("IntermediateOutputPath").GetString().Replace('\\', '/'));
var files = items.GetProperty("Compile").EnumerateArray().Select(e => e.GetProperty("FullPath").GetString())
    .Concat(Directory.Exists(intermediate) ? Directory.GetFiles(intermediate, "*.g.cs", SearchOption.AllDirectories) : new string[0])
    .Distinct().Where(File.Exists);
var parse = new CSharpParseOptions(LanguageVersion.Latest, preprocessorSymbols: properties.GetProperty("DefineConstants").GetString().Split(';', StringSplitOptions.RemoveEmptyEntries));
var compilation = CSharpCompilation.Create(properties.GetProperty("AssemblyName").GetString(),
    files.Select(f => CSharpSyntaxTree.ParseText(File.ReadAllText(f), parse, f)),
    items.GetProperty("ReferencePathWithRefAssemblies").EnumerateArray().Select(e => MetadataReference.CreateFromFile(e.GetProperty("FullPath").GetString())),
    new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Disable));
var errors = compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error)
    .Select(d =>
    {
        var span = d.Location.GetLineSpan();
        return $"{span.Path}({span.StartLinePosition.Line + 1},{span.StartLinePosition.Character + 1}): error {d.Id}: {d.GetMessage()}";
    })
    .Distinct().OrderBy(e => e, StringComparer.Ordinal);
foreach (var error in errors)
    Console.WriteLine(error);
