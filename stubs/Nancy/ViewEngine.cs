// Stand-in for Nancy's view engines: a view file is HTML with C# in it, <% statements %> and <%= expression %>
// (written HTML-encoded); it is compiled once into a View class (C# compiler through CodeDom) and run with the model.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.CSharp;

namespace Nancy.ViewEngines
{
    public abstract class View
    {
        public dynamic Model { get; set; }
        public string RootPath { get; set; }
        public TextWriter Output { get; set; }

        public abstract void Execute();

        protected void WriteLiteral(string text)
        {
            Output.Write(text);
        }

        protected void Write(object value)
        {
            Output.Write(WebUtility.HtmlEncode(Convert.ToString(value)));
        }

        /// <summary>Renders another view of the same folder in place, with its own model.</summary>
        protected void Partial(string viewName, object model)
        {
            Output.Write(ViewEngine.Render(RootPath, viewName, model));
        }
    }

    public static class ViewEngine
    {
        private static readonly Dictionary<string, Tuple<DateTime, Type>> Compiled = new Dictionary<string, Tuple<DateTime, Type>>();

        /// <summary>
        /// Nancy has no static entry point like this; its engines implement IViewEngine and render
        /// a view that its view locator has already found. This method finds viewName.html itself,
        /// first under Views and then in the root folder, and compiles it. It compiles the view
        /// again whenever the file's last write time changes.
        /// </summary>
        public static string Render(string rootPath, string viewName, object model)
        {
            var file = new[] { Path.Combine(rootPath, "Views", viewName + ".html"), Path.Combine(rootPath, viewName + ".html") }
                .FirstOrDefault(File.Exists);
            if (file == null)
                throw new FileNotFoundException("View not found: " + viewName);
            var view = (View)Activator.CreateInstance(Compile(file));
            var output = new StringWriter();
            view.Model = model;
            view.RootPath = rootPath;
            view.Output = output;
            view.Execute();
            return output.ToString();
        }

        private static Type Compile(string file)
        {
            var written = File.GetLastWriteTimeUtc(file);
            lock (Compiled)
            {
                if (Compiled.TryGetValue(file, out var cached) && cached.Item1 == written)
                    return cached.Item2;
                var code = new StringBuilder("public class CompiledView : Nancy.ViewEngines.View { public override void Execute() {\n");
                var template = File.ReadAllText(file);
                var position = 0;
                while (position < template.Length)
                {
                    var start = template.IndexOf("<%", position, StringComparison.Ordinal);
                    var literal = template.Substring(position, (start < 0 ? template.Length : start) - position);
                    code.Append("WriteLiteral(@\"").Append(literal.Replace("\"", "\"\"")).Append("\");\n");
                    if (start < 0)
                        break;
                    var end = template.IndexOf("%>", start, StringComparison.Ordinal);
                    var block = template.Substring(start + 2, end - start - 2);
                    code.Append(block.StartsWith("=") ? "Write(" + block.Substring(1) + ");\n" : block + "\n");
                    position = end + 2;
                }
                code.Append("}}");
                var parameters = new CompilerParameters { GenerateInMemory = true };
                parameters.ReferencedAssemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location) && a.GetName().Name != "mscorlib")
                    .GroupBy(a => a.GetName().Name).Select(g => g.First().Location).ToArray());
                var results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, code.ToString());
                if (results.Errors.HasErrors)
                    throw new InvalidOperationException("View " + file + ": " +
                        string.Join("; ", results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.Line + ": " + e.ErrorText)));
                var type = results.CompiledAssembly.GetType("CompiledView");
                Compiled[file] = Tuple.Create(written, type);
                return type;
            }
        }
    }
}
