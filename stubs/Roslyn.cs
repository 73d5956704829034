// Stand-in for the editor component that no registry serves: C# and Visual Basic parsers that hand
// the source's text on to a Roslyn workspace.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.Text;
using Point = System.Drawing.Point;

namespace QWhale.Syntax.Parsers.Roslyn
{
    public class RoslynSolution
    {
        private readonly List<MetadataReference> references = new List<MetadataReference>
        {
            MetadataReference.CreateFromFile(typeof(object).Assembly.Location)
        };

        internal RoslynSolution(string language)
        {
            Language = language;
        }

        internal string Language { get; private set; }

        internal IEnumerable<MetadataReference> References
        {
            get { return references; }
        }

        /// <summary>
        /// Adds a reference to the assembly of that name when one loads.
        /// </summary>
        public void RegisterAssembly(string name)
        {
            Assembly assembly;
            try
            {
                assembly = Assembly.Load(name);
            }
            catch (IOException)
            {
                return;
            }
            references.Add(MetadataReference.CreateFromFile(assembly.Location));
        }
    }

    public class CsSolution : RoslynSolution
    {
        public CsSolution() : base(LanguageNames.CSharp)
        {
        }
    }

    public class VbSolution : RoslynSolution
    {
        public VbSolution() : base(LanguageNames.VisualBasic)
        {
        }
    }

    public class RoslynRepository
    {
        public Document Document { get; internal set; }
    }

    public abstract class RoslynParser : SyntaxParser
    {
        // Held so that the document's Try calls succeed and give the same nodes until the next reparse.
        private SyntaxNode root;
        private SemanticModel model;

        protected RoslynParser(RoslynSolution solution, string fileName)
        {
            Repository = new RoslynRepository();
            Repository.Document = new AdhocWorkspace().AddProject("Source", solution.Language)
                .AddMetadataReferences(solution.References).AddDocument(fileName, string.Empty);
        }

        public RoslynRepository Repository { get; private set; }

        internal void Reparse(string text)
        {
            Document document = Repository.Document.WithText(SourceText.From(text));
            root = document.GetSyntaxRootAsync().Result;
            model = document.GetSemanticModelAsync().Result;
            Repository.Document = document;
        }

        /// <summary>
        /// The node in this document that declares the symbol at the position, or null.
        /// </summary>
        public SyntaxNode FindDeclaration(string text, Point position)
        {
            TextLineCollection lines = root.SyntaxTree.GetText().Lines;
            if (position.Y < 0 || position.Y >= lines.Count)
                return null;
            TextLine line = lines[position.Y];
            SyntaxNode node = root.FindToken(Math.Min(line.Start + Math.Max(position.X, 0), line.End)).Parent;
            ISymbol symbol = node == null ? null : model.GetDeclaredSymbol(node) ?? model.GetSymbolInfo(node).Symbol;
            if (symbol != null)
            {
                foreach (SyntaxReference reference in symbol.DeclaringSyntaxReferences)
                {
                    if (reference.SyntaxTree == root.SyntaxTree)
                        return reference.GetSyntax();
                }
            }
            return null;
        }

        /// <summary>
        /// Adds the nodes of this document that refer to the declared symbol.
        /// </summary>
        public void FindReferences(SyntaxNode declaration, IList<SyntaxNode> list)
        {
            ISymbol symbol = model.GetDeclaredSymbol(declaration);
            if (symbol == null)
                return;
            Document document = Repository.Document;
            foreach (ReferencedSymbol referenced in SymbolFinder.FindReferencesAsync(symbol, document.Project.Solution, ImmutableHashSet.Create(document)).Result)
            {
                foreach (ReferenceLocation location in referenced.Locations)
                    list.Add(root.FindNode(location.Location.SourceSpan));
            }
        }
    }

    public class CsParser : RoslynParser
    {
        public CsParser(CsSolution solution) : base(solution, "Source.cs")
        {
        }
    }

    public class CodeSnippets
    {
        private string content;

        /// <summary>
        /// This only keeps the file's text and nothing here offers the snippets, whereas the editor
        /// component lists loaded snippets for insertion while editing.
        /// </summary>
        public void LoadFile(string path)
        {
            content = File.ReadAllText(path);
        }
    }

    public class VbParser : RoslynParser
    {
        public VbParser(VbSolution solution) : base(solution, "Source.vb")
        {
        }

        public CodeSnippets CodeSnippets { get; } = new CodeSnippets();
    }
}
