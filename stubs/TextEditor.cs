// Stand-in for the editor component that no registry serves: a plain WPF TextBox over a TextSource.
// No syntax highlighting, code completion, outlining, spelling or bookmark painting.
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Point = System.Drawing.Point;

namespace QWhale.Editor.Wpf
{
    public class Spelling
    {
        /// <summary>
        /// Both properties are only stored in this stub and nothing reads them, so unlike the real
        /// editor no word is checked or underlined, whatever CheckSpelling holds.
        /// </summary>
        public bool CheckSpelling { get; set; }
        public System.Drawing.Color SpellColor { get; set; }
    }

    public class Selection
    {
        private readonly TextEditor owner;

        internal Selection(TextEditor owner)
        {
            this.owner = owner;
        }

        public event EventHandler SelectionChanged;

        internal void OnSelectionChanged()
        {
            SelectionChanged?.Invoke(owner, EventArgs.Empty);
        }

        public bool CanCut()
        {
            return CanCopy() && !owner.Source.ReadOnly;
        }

        public bool CanCopy()
        {
            return owner.SelectionLength > 0;
        }

        public bool CanPaste()
        {
            return Clipboard.ContainsText();
        }

        public void Cut()
        {
            owner.Cut();
        }

        public void Copy()
        {
            owner.Copy();
        }

        public void Paste()
        {
            owner.Paste();
        }

        public void SelectAll()
        {
            owner.SelectAll();
        }

        public void SetSelection(SelectionType type, Point start, Point end)
        {
            int from = TextSource.PointToIndex(owner.Text, start);
            owner.Select(from, TextSource.PointToIndex(owner.Text, end) - from);
        }
    }

    public class TextEditor : TextBox, ISearch
    {
        private TextSource source;

        public TextEditor()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            // The source keeps the undo history, so that the menu and the keys share one.
            IsUndoEnabled = false;
            IsInactiveSelectionHighlightEnabled = true;
            FontFamily = new FontFamily("Consolas, Courier New");
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo, (s, e) => source.Undo(), (s, e) => e.CanExecute = source.CanUndo()));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo, (s, e) => source.Redo(), (s, e) => e.CanExecute = source.CanRedo()));
            Selection = new Selection(this);
            Source = new TextSource();
        }

        public event NotifyEvent SourceStateChanged;

        public Selection Selection { get; private set; }
        public Spelling Spelling { get; } = new Spelling();
        /// <summary>
        /// In this stub this is a fresh list box that nothing fills, shows or attaches to the
        /// editor, where the real component offers its completion list.
        /// </summary>
        public ListBox CodeCompletionBox { get; } = new ListBox();
        public bool SearchGlobal { get; set; }
        /// <summary>
        /// Only stored in this stub; unlike the real editor, nothing reads it and no text region is
        /// ever collapsed.
        /// </summary>
        public bool AllowOutlining { get; set; }

        public ISearch SearchDialog
        {
            get { return this; }
        }

        public TextSource Source
        {
            get { return source; }
            set
            {
                if (source != null)
                {
                    source.StateChanged -= OnSourceStateChanged;
                    source.TextReplaced -= OnTextReplaced;
                }
                source = value;
                source.StateChanged += OnSourceStateChanged;
                source.TextReplaced += OnTextReplaced;
                OnTextReplaced(source, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The caret: X is the column and Y the line, both 0-based.
        /// </summary>
        public Point Position
        {
            get { return source.Position; }
            set
            {
                CaretIndex = TextSource.PointToIndex(Text, value);
                MakeVisible(value);
            }
        }

        public void MoveTo(Point position)
        {
            Position = position;
        }

        public void MakeVisible(Point position)
        {
            // LineCount is -1 until the box has been laid out.
            if (position.Y >= 0 && position.Y < LineCount)
                ScrollToLine(position.Y);
        }

        public void Invalidate()
        {
            InvalidateVisual();
        }

        public void DisplaySearchDialog()
        {
            SearchWindow.ShowFind(this);
        }

        public void DisplayReplaceDialog()
        {
            SearchWindow.ShowReplace(this);
        }

        public void DisplayGotoLineDialog()
        {
            SearchWindow.ShowGotoLine(this);
        }

        public void OnTextFound(string text, SearchOptions options, Regex expression, Match match, Point position, int len, bool silent, bool multiLine)
        {
            Select(TextSource.PointToIndex(Text, position), len);
            MakeVisible(position);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            source.Edit(Text);
        }

        protected override void OnSelectionChanged(RoutedEventArgs e)
        {
            base.OnSelectionChanged(e);
            source.Position = TextSource.IndexToPoint(Text, CaretIndex);
            Selection.OnSelectionChanged();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // The box itself toggles overtype on Insert; the source keeps the state for others.
            if (e.Key == Key.Insert)
                source.Overwrite = !source.Overwrite;
            base.OnPreviewKeyDown(e);
        }

        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            // With Ctrl down the wheel is the program's: the box's scroll viewer would handle it,
            // so MouseWheel is raised on the editor itself instead.
            base.OnPreviewMouseWheel(e);
            if (!e.Handled && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                e.Handled = true;
                RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = MouseWheelEvent });
            }
        }

        private void OnSourceStateChanged(object sender, NotifyEventArgs e)
        {
            SourceStateChanged?.Invoke(this, e);
        }

        private void OnTextReplaced(object sender, EventArgs e)
        {
            if (Text != source.Text)
                Text = source.Text;
        }
    }
}
