// Stand-in for the editor component that no registry serves: plain Find, Replace and Go To Line
// windows, and the shared search over opened documents or files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Point = System.Drawing.Point;

namespace QWhale.Editor.Wpf
{
    [Flags]
    public enum SearchOptions
    {
        InOpened = 1,
        InFiles = 2
    }

    public interface ISearch
    {
        void OnTextFound(string text, SearchOptions options, Regex expression, Match match, Point position, int len, bool silent, bool multiLine);
    }

    public class InitSearchEventArgs : EventArgs
    {
        public SearchOptions Options { get; internal set; }
        public IList<string> SearchList { get; } = new List<string>();
        public ISearch Search { get; set; }
    }

    public class GetSearchEventArgs : EventArgs
    {
        public string FileName { get; internal set; }
        public ISearch Search { get; set; }
    }

    public class TextFoundEventArgs : EventArgs
    {
        public string FileName { get; internal set; }
        public ISearch Search { get; set; }
        public string Text { get; internal set; }
        public SearchOptions Options { get; internal set; }
        public Regex Expression { get; internal set; }
        public Match Match { get; internal set; }
        public Point Position { get; internal set; }
        public int Len { get; internal set; }
        public bool MultiLine { get; internal set; }
    }

    public class SearchManager
    {
        // The last hit reported, which the next search starts after.
        private string lastFile;
        private int lastIndex;

        public static SearchManager SharedSearch { get; } = new SearchManager();

        public event EventHandler<InitSearchEventArgs> InitSearch;
        public event EventHandler<GetSearchEventArgs> GetSearch;
        public event EventHandler<TextFoundEventArgs> TextFound;

        /// <summary>
        /// Reports the next hit in the listed files after the last one reported, wrapping once.
        /// </summary>
        internal bool FindNext(string text, SearchOptions options, Regex expression)
        {
            InitSearchEventArgs init = new InitSearchEventArgs { Options = options };
            InitSearch?.Invoke(this, init);
            for (int pass = 0; pass < 2; pass++)
            {
                bool passedLast = lastFile == null;
                foreach (string fileName in init.SearchList)
                {
                    int start = 0;
                    if (!passedLast)
                    {
                        if (string.Compare(fileName, lastFile, true) != 0)
                            continue;
                        passedLast = true;
                        start = lastIndex + 1;
                    }
                    GetSearchEventArgs get = new GetSearchEventArgs { FileName = fileName };
                    GetSearch?.Invoke(this, get);
                    TextEditor editor = get.Search as TextEditor;
                    string content = editor != null ? editor.Text : File.ReadAllText(fileName);
                    Match match = expression.Match(content, Math.Min(start, content.Length));
                    if (match.Success)
                    {
                        lastFile = fileName;
                        lastIndex = match.Index;
                        TextFoundEventArgs found = new TextFoundEventArgs
                        {
                            FileName = fileName, Search = get.Search, Text = text, Options = options, Expression = expression,
                            Match = match, Position = TextSource.IndexToPoint(content, match.Index), Len = match.Length
                        };
                        TextFound?.Invoke(this, found);
                        if (get.Search != null)
                            get.Search.OnTextFound(text, options, expression, match, found.Position, found.Len, false, false);
                        return true;
                    }
                }
                lastFile = null;
            }
            return false;
        }
    }

    /// <summary>
    /// One small window, built in code, for Find, Replace and Go To Line.
    /// </summary>
    internal class SearchWindow : Window
    {
        private readonly TextEditor editor;
        private readonly StackPanel panel = new StackPanel { Margin = new Thickness(8), Width = 260 };
        private readonly TextBox input = new TextBox();
        private readonly TextBox replacement = new TextBox();
        private readonly ComboBox scope = new ComboBox();

        private SearchWindow(TextEditor editor, string title)
        {
            this.editor = editor;
            Title = title;
            Owner = Window.GetWindow(editor);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Content = panel;
            Loaded += (s, e) => input.Focus();
        }

        internal static void ShowFind(TextEditor editor)
        {
            SearchWindow window = new SearchWindow(editor, "Find");
            window.AddRow("Find what:", window.input);
            if (editor.SearchGlobal)
            {
                window.scope.ItemsSource = new string[] { "In this document", "In opened documents", "In files" };
                window.scope.SelectedIndex = 0;
                window.AddRow("Look in:", window.scope);
            }
            window.AddButton("Find Next", window.FindNext);
            window.Show();
        }

        internal static void ShowReplace(TextEditor editor)
        {
            SearchWindow window = new SearchWindow(editor, "Replace");
            window.AddRow("Find what:", window.input);
            window.AddRow("Replace with:", window.replacement);
            window.AddButton("Replace All", window.ReplaceAll);
            window.Show();
        }

        internal static void ShowGotoLine(TextEditor editor)
        {
            SearchWindow window = new SearchWindow(editor, "Go To Line");
            window.AddRow("Line number:", window.input);
            window.AddButton("Go", window.GotoLine);
            window.ShowDialog();
        }

        private void AddRow(string label, Control control)
        {
            panel.Children.Add(new Label { Content = label, Padding = new Thickness(0, 4, 0, 2) });
            panel.Children.Add(control);
        }

        private void AddButton(string text, RoutedEventHandler click)
        {
            Button button = new Button { Content = text, IsDefault = true, Margin = new Thickness(0, 8, 0, 0) };
            button.Click += click;
            panel.Children.Add(button);
        }

        /// <summary>
        /// The pattern is always literal and case-insensitive here. The editor component's Find and
        /// Replace dialogs also offer choices such as match case and regular expressions, and this
        /// window has no controls for them.
        /// </summary>
        private Regex GetExpression()
        {
            return new Regex(Regex.Escape(input.Text), RegexOptions.IgnoreCase);
        }

        private void FindNext(object sender, RoutedEventArgs e)
        {
            if (input.Text == string.Empty)
                return;
            Regex expression = GetExpression();
            bool found;
            if (scope.SelectedIndex > 0)
                found = SearchManager.SharedSearch.FindNext(input.Text, scope.SelectedIndex == 1 ? SearchOptions.InOpened : SearchOptions.InFiles, expression);
            else
            {
                // The next match after the caret, else the first one: the search wraps once.
                string text = editor.Text;
                Match match = expression.Match(text, editor.SelectionStart + editor.SelectionLength);
                if (!match.Success)
                    match = expression.Match(text);
                found = match.Success;
                if (found)
                    editor.OnTextFound(input.Text, 0, expression, match, TextSource.IndexToPoint(text, match.Index), match.Length, false, false);
            }
            if (!found)
                MessageBox.Show(this, "Text not found: " + input.Text, Title);
        }

        private void ReplaceAll(object sender, RoutedEventArgs e)
        {
            if (input.Text != string.Empty)
                editor.Text = GetExpression().Replace(editor.Text, replacement.Text.Replace("$", "$$"));
        }

        private void GotoLine(object sender, RoutedEventArgs e)
        {
            int line;
            if (int.TryParse(input.Text, out line) && line >= 1 && line <= editor.Text.Split('\n').Length)
                editor.MoveTo(new Point(0, line - 1));
            Close();
        }
    }
}
