/*
 * Shows the configuration dialog with a new ConfigurationContext, which needs the window to color
 * its text boxes.
 */
using System.Windows;

namespace RtmFitter
{
    /// <summary>
    /// Interaction logic for ConfigurationWindow.xaml
    /// </summary>
    public partial class ConfigurationWindow : Window
    {
        public ConfigurationWindow()
        {
            InitializeComponent();

            this.DataContext = new ConfigurationContext(this);
        }
    }
}
