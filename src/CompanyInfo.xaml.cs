using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;

namespace SyntaxEditor_WPF
{
    /// <summary>
    /// The About window. MainWindow keeps one instance and shows it at every About click, so
    /// closing only hides it; the application still ends with the main window.
    /// </summary>
    public partial class CompanyInfo : Window
    {
        public CompanyInfo()
        {
            InitializeComponent();

            AssemblyName name = Assembly.GetExecutingAssembly().GetName();
            tbProduct.Text = Application.Current.MainWindow.Title;
            tbVersion.Text = "Version " + name.Version;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Hidden, not closed, so that the next About click can show it again. At shutdown it
            // is hidden already and closes.
            if (IsVisible)
            {
                e.Cancel = true;
                Dispatcher.BeginInvoke(new Action(Hide));
            }
        }
    }
}
