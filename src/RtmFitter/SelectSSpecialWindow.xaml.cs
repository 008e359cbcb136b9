/*
 * A modal dialog bound to a TestContext that reports whether a sensor configuration is selected,
 * meaning SSensorConfigIndex is not -1, through DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RtmFitter
{
    /// <summary>
    /// Interaction logic for SelectSSpecialWindow.xaml
    /// </summary>
    public partial class SelectSSpecialWindow : Window
    {
        public SelectSSpecialWindow(TestContext context)
        {
            InitializeComponent();
            // The handlers cast DataContext back to TestContext, so it must stay that type.
            this.DataContext = context;
        }

        private void SSpecialListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking always closes the dialog, returning false when nothing is selected.
            if (((TestContext)DataContext).SSensorConfigIndex != -1)
            {
                this.DialogResult = true;
            }
            else this.DialogResult = false;
            this.Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // With no selection this handler leaves the dialog open.
            if (((TestContext)DataContext).SSensorConfigIndex != -1)
            {
                this.DialogResult = true;
                this.Close();
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // This always closes the dialog with false.
            this.DialogResult = false;
            this.Close();
        }
    }
}
