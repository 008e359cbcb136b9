using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;

namespace RtmFitter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            this.DataContext = new MainContext(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
                // LeerGlobalConfig runs on the UI thread and blocks it, so a wait cursor is shown
                // for the duration and the previous cursor is put back.
                System.Windows.Input.Cursor cr = this.Cursor;
                this.Cursor = System.Windows.Input.Cursors.Wait;
                ((MainContext)this.DataContext).LeerGlobalConfig();
                this.Cursor = cr;
        }
    }
}
