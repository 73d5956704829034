// Stand-in for the editor component that no registry serves: the editor's settings, kept as XML, and
// a plain dialog over them.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace QWhale.Editor.Wpf
{
    [Flags]
    public enum OutlineOptions
    {
        ColorizeHiddenRegions = 1
    }

    public class SyntaxSettings
    {
        public bool AllowOutlining { get; set; }
        public OutlineOptions OutlineOptions { get; set; }

        public void LoadFromEdit(TextEditor edit)
        {
            AllowOutlining = edit.AllowOutlining;
        }

        /// <summary>
        /// Here only AllowOutlining is applied, and both the syntaxParser argument and
        /// OutlineOptions are ignored. The editor component's settings carry and apply many more of
        /// the editor's options.
        /// </summary>
        public void ApplyToEdit(TextEditor edit, bool syntaxParser)
        {
            edit.AllowOutlining = AllowOutlining;
        }

        public void Assign(SyntaxSettings source)
        {
            AllowOutlining = source.AllowOutlining;
            OutlineOptions = source.OutlineOptions;
        }

        public void SaveFile(string path)
        {
            using (StreamWriter writer = new StreamWriter(path))
                new XmlSerializer(typeof(SyntaxSettings)).Serialize(writer, this);
        }

        public void LoadFile(string path)
        {
            using (StreamReader reader = new StreamReader(path))
                Assign((SyntaxSettings)new XmlSerializer(typeof(SyntaxSettings)).Deserialize(reader));
        }
    }

    /// <summary>
    /// A single check box for outlining, whereas the editor component's options dialog spans many
    /// of the editor's settings.
    /// </summary>
    public class DlgSyntaxSettings : Window
    {
        private readonly CheckBox outlining = new CheckBox { Content = "Allow outlining", Margin = new Thickness(8) };

        public DlgSyntaxSettings()
        {
            Title = "Options";
            Owner = Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            Button ok = new Button { Content = "OK", IsDefault = true, Width = 75, Margin = new Thickness(8) };
            ok.Click += (s, e) =>
            {
                SyntaxSettings.AllowOutlining = outlining.IsChecked == true;
                DialogResult = true;
            };
            Button cancel = new Button { Content = "Cancel", IsCancel = true, Width = 75, Margin = new Thickness(0, 8, 8, 8) };
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            StackPanel panel = new StackPanel();
            panel.Children.Add(outlining);
            panel.Children.Add(buttons);
            Content = panel;
            // The caller assigns the settings after construction, so they are shown on loading.
            Loaded += (s, e) => outlining.IsChecked = SyntaxSettings.AllowOutlining;
        }

        public SyntaxSettings SyntaxSettings { get; } = new SyntaxSettings();
    }
}
