/*
 * Modal picker over the ConfigurationContext's record list: the chosen row index is written to
 * CJPropertyAllIndex, and DialogResult tells the caller whether to use it.
 */
using System.Windows;
using System.Windows.Input;

namespace RtmFitter
{
    public partial class CJPropertyWindow : Window
    {
        
        public CJPropertyWindow(ConfigurationContext context)
        {
            InitializeComponent();

            this.DataContext = context;
        }

        /// <summary>
        /// Accepts even with no row selected; the -1 then stored is rejected by the caller's index
        /// check.
        /// </summary>
        private void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            ((ConfigurationContext)this.DataContext).CJPropertyAllIndex = this.CJListView.SelectedIndex;
            DialogResult = true;
            Close();
        }


        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            ((ConfigurationContext)this.DataContext).CJPropertyAllIndex = -1;
            DialogResult = false;
            Close();
        }

        private void CJListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click on empty space leaves no selection, so the dialog stays open.
            if (this.CJListView.SelectedIndex != -1)
            {
                ((ConfigurationContext)this.DataContext).CJPropertyAllIndex = this.CJListView.SelectedIndex;
                DialogResult = true;
                Close();
            }
        }
    }
}
