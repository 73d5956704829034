// Stand-in for the editor component that no registry serves: scheme-driven lexers and syntax parsers
// that hold their scheme and options only. No highlighting and no code completion.
using System;
using System.Xml.Linq;

namespace QWhale.Syntax
{
    [Flags]
    public enum SyntaxOptions
    {
        CodeCompletion = 1
    }

    public class Scheme
    {
        private XDocument document;

        public void LoadFile(string path)
        {
            // This stub only parses the XML and keeps it, and nothing reads it back, so unlike the
            // real scheme-driven lexers no token or colour rule comes from the loaded scheme.
            document = XDocument.Load(path);
        }
    }

    public interface ILexer
    {
        Scheme Scheme { get; }
    }

    public interface ISyntaxParser : ILexer
    {
        SyntaxOptions Options { get; set; }
    }

    public interface ISyntaxError
    {
        string Description { get; }
        System.Drawing.Point Position { get; }
    }

    public class SyntaxError : ISyntaxError
    {
        public SyntaxError(System.Drawing.Point position, string description)
        {
            Position = position;
            Description = description;
        }

        public string Description { get; private set; }
        public System.Drawing.Point Position { get; private set; }
    }
}

namespace QWhale.Syntax.Lexer
{
    public class Lexer : ILexer
    {
        public Scheme Scheme { get; } = new Scheme();
    }
}

namespace QWhale.Syntax.Parsers
{
    using QWhale.Syntax.Parsers.Roslyn.CodeCompletion;

    public class Parser : Lexer.Lexer
    {
    }

    public class SyntaxParser : Parser, ISyntaxParser
    {
        public SyntaxOptions Options { get; set; }
    }

    public class CParser : SyntaxParser
    {
    }

    public class JsParser : SyntaxParser
    {
    }

    public class XmlParser : SyntaxParser
    {
    }

    public class HtmlParser : SyntaxParser
    {
    }

    public class JavaScriptParser : SyntaxParser
    {
    }

    public class T4Parser : SyntaxParser
    {
    }

    public class VbScriptParser : SyntaxParser
    {
        public CompletionRepository CompletionRepository { get; } = new CompletionRepository();
    }
}

namespace QWhale.Syntax.Parsers.Roslyn.CodeCompletion
{
    public class MemberLookupEventArgs : EventArgs
    {
        public object Member { get; internal set; }
        public Type Result { get; set; }
    }

    /// <summary>
    /// Never raises MemberLookup: there is no code completion.
    /// </summary>
    public class CompletionRepository
    {
        public event EventHandler<MemberLookupEventArgs> MemberLookup;
    }
}
