using System.Windows;
using System.Windows.Controls;
using RtmFitter.GUI.Controllers;
using RtmFitter.Properties;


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
        
            // Loads saved settings and then writes them straight back, so the files exist
            // afterwards with current or default values.
            AppGlobal.ReadConfORelease();
            AppGlobal.ReadConfInitialValues();
            AppGlobal.ReadTestConfig();

            // The serial setup is written from a new default instance here, not from a loaded one.
            AppGlobal.WriteAppSerialPortSetup(new SerialCommunication());
            AppGlobal.WriteConfORelease();
            AppGlobal.WriteConfInitialValues();
            AppGlobal.WriteConfigWindow();
            AppGlobal.WriteTestConfig();

            ((MainContext)this.DataContext).LeerGlobalConfig();
        }
    }
}
