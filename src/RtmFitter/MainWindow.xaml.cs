/*
 * Builds the main window's view model, loads the saved application settings and writes them back,
 * then reads the device's general configuration.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Serialization;
using GUI.Controllers;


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

            // Set before the settings are read because LeerGlobalConfig, called at the end,
            // reports through this context's MsgError.
            this.DataContext = new MainContext(this);
        
            AppGlobal.ReadConfORelease();
            AppGlobal.ReadConfInitialValues();
            AppGlobal.ReadTestConfig();

            // The saved serial setup (or its defaults) is read into a new instance and written back.
            SerialCommunication sc = new SerialCommunication();
            AppGlobal.ReadAppSerialPortSetup(sc);
            AppGlobal.WriteAppSerialPortSetup(sc);
            AppGlobal.WriteConfORelease();
            AppGlobal.WriteConfInitialValues();
            AppGlobal.WriteConfigWindow();
            AppGlobal.WriteTestConfig();

            ((MainContext)this.DataContext).LeerGlobalConfig();
        }

        /// <summary>
        /// Reads the general configuration a second time once the window has loaded, showing a wait
        /// cursor during the read. LeerGlobalConfig catches its own errors, so the earlier cursor
        /// is put back.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
                System.Windows.Input.Cursor cr = this.Cursor;
                this.Cursor = System.Windows.Input.Cursors.Wait;
                ((MainContext)this.DataContext).LeerGlobalConfig();
                this.Cursor = cr;
        }
    }
}
