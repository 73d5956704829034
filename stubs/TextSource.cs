// Stand-in for the editor component that no registry serves: the text of a document, its lexer,
// its undo history and its state. Plain: no bookmarks, no formatting.
using System;
using System.Collections.Generic;
using System.IO;
using QWhale.Syntax;
using QWhale.Syntax.Parsers.Roslyn;
using Point = System.Drawing.Point;

namespace QWhale.Editor.Wpf
{
    [Flags]
    public enum SourceState
    {
        Modified = 1,
        ModifiedChanged = 2,
        FormatChanged = 4,
        Reparsed = 8
    }

    public enum SelectionType
    {
        Stream
    }

    public class NotifyEventArgs : EventArgs
    {
        public NotifyEventArgs(SourceState state)
        {
            State = state;
        }

        public SourceState State { get; private set; }
    }

    public delegate void NotifyEvent(object sender, NotifyEventArgs e);

    public class BookMarks
    {
        public bool Shared { get; set; }
    }

    /// <summary>
    /// Keeps the list of sources that share bookmarks.
    /// </summary>
    public static class BookMarkManager
    {
        private static readonly List<TextSource> sources = new List<TextSource>();

        public static void Register(TextSource source)
        {
            if (!sources.Contains(source))
                sources.Add(source);
        }

        public static void Unregister(TextSource source)
        {
            sources.Remove(source);
        }
    }

    public class TextSource
    {
        private string text = string.Empty;
        // Every text the source has held since it was loaded; current indexes the one shown.
        private readonly List<string> history = new List<string> { string.Empty };
        private int current;
        private bool modified;
        private ILexer lexer;

        internal event NotifyEvent StateChanged;
        // Raised when the source itself replaces the text: load, undo and redo.
        internal event EventHandler TextReplaced;

        public string FileName { get; set; } = string.Empty;
        public bool ReadOnly { get; }
        public bool Overwrite { get; internal set; }
        public Point Position { get; internal set; }
        public BookMarks BookMarks { get; } = new BookMarks();

        internal string Text
        {
            get { return text; }
        }

        public ILexer Lexer
        {
            get { return lexer; }
            set
            {
                lexer = value;
                Reparse();
            }
        }

        public bool Modified
        {
            get { return modified; }
            private set
            {
                if (modified != value)
                {
                    modified = value;
                    OnStateChanged(SourceState.ModifiedChanged);
                }
            }
        }

        public void LoadFile(string path)
        {
            text = File.ReadAllText(path);
            history.Clear();
            history.Add(text);
            current = 0;
            Modified = false;
            TextReplaced?.Invoke(this, EventArgs.Empty);
            Reparse();
        }

        public void SaveFile(string path)
        {
            File.WriteAllText(path, text);
            Modified = false;
        }

        public bool CanUndo()
        {
            return current > 0;
        }

        public bool CanRedo()
        {
            return current < history.Count - 1;
        }

        public void Undo()
        {
            if (CanUndo())
                Change(history[--current]);
        }

        public void Redo()
        {
            if (CanRedo())
                Change(history[++current]);
        }

        /// <summary>
        /// An edit made in the editor; the same text again is no edit.
        /// </summary>
        internal void Edit(string value)
        {
            if (value == text)
                return;
            history.RemoveRange(current + 1, history.Count - current - 1);
            history.Add(value);
            current++;
            Change(value);
        }

        private void Change(string value)
        {
            text = value;
            TextReplaced?.Invoke(this, EventArgs.Empty);
            OnStateChanged(SourceState.Modified);
            Modified = true;
            Reparse();
        }

        private void Reparse()
        {
            RoslynParser parser = lexer as RoslynParser;
            if (parser != null)
            {
                parser.Reparse(text);
                OnStateChanged(SourceState.Reparsed);
            }
        }

        private void OnStateChanged(SourceState state)
        {
            StateChanged?.Invoke(this, new NotifyEventArgs(state));
        }

        /// <summary>
        /// Line and column, both 0-based, of a character index; "\r\n" and "\n" end a line.
        /// </summary>
        internal static Point IndexToPoint(string text, int index)
        {
            int line = 0;
            int lineStart = 0;
            for (int i = 0; i < index && i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    line++;
                    lineStart = i + 1;
                }
            }
            return new Point(index - lineStart, line);
        }

        /// <summary>
        /// The character index of a line and column; a column past the line's end gives its end.
        /// </summary>
        internal static int PointToIndex(string text, Point position)
        {
            int index = 0;
            for (int line = 0; line < position.Y; line++)
            {
                int next = text.IndexOf('\n', index);
                if (next < 0)
                    return text.Length;
                index = next + 1;
            }
            int end = text.IndexOf('\n', index);
            if (end < 0)
                end = text.Length;
            else if (end > index && text[end - 1] == '\r')
                end--;
            return Math.Min(index + Math.Max(position.X, 0), end);
        }
    }
}
