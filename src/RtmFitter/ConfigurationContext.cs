/*
 * View model of the configuration window. It loads CJ records from a spreadsheet, lets the user
 * place them into eight numbered CJ slots, and reads or writes the device's serial number,
 * manufacturer and slots over the serial port. CJPropertyAllList holds the records from the file
 * and CJPropertyList holds the slots sent to or read from the device. CJPropertyWindow picks an
 * index into the first list, and SelectCJProperty copies from there into the second. Read and
 * Write each build a fresh connection in AppGlobal.sc and AppGlobal.protocol, use it for one
 * exchange, then close it and clear AppGlobal.sc.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using GUI.Controllers;
using RtmFitter.CalnoFen;
using RtmFitter.Tools;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Media;

namespace RtmFitter
{
    public class ConfigurationContext : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        ConfigurationWindow window;

        protected void RaisePropertyChangedEvent(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        string _MsgError;
        public string MsgError
        {
            get { return _MsgError; }
            set
            {
                _MsgError = value;

                // An empty or blank message gives the box the window's own background, and any
                // text highlights it. The setter uses window, so the constructor stores window
                // before anything can set MsgError.
                if (string.IsNullOrWhiteSpace(_MsgError))
                    window.MsgErrorTextBox.Background = this.window.Background;
                else
                    window.MsgErrorTextBox.Background = Brushes.LightYellow;

                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// Written by CJPropertyWindow: the selected row of CJPropertyAllList, or -1 when the
        /// picker is cancelled.
        /// </summary>
        public int CJPropertyAllIndex { get; set; }

        public ObservableCollection<CJProperty> CJPropertyAllList { get; set; }

        /// <summary>
        /// Slot n is at index n - 1. Entries can be null when a single slot was placed beyond the
        /// current count.
        /// </summary>
        public ObservableCollection<CJProperty> CJPropertyList { get; set; }

        uint _SerialNumber;
        public uint SerialNumber
        {
            get { return _SerialNumber; }
            set
            {
                _SerialNumber = value;
                // Red marks a value that differs from the one last read from or written to the
                // device. Before any read OldSerialNumber is 0, so any nonzero value shows red.
                if (OldSerialNumber != _SerialNumber)
                    window.textBox1.Foreground = Brushes.Red;
                else
                    window.textBox1.Foreground = Brushes.Black;

                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }
        uint OldSerialNumber = 0;

        string _Manufacturer;
        public string Manufacturer
        {
            get { return _Manufacturer; }
            set
            {
                _Manufacturer = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }


        string _X0;
        public string X0
        {
            get { return _X0; }
            set
            {
                _X0 = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        string _X1;
        public string X1
        {
            get { return _X1; }
            set
            {
                _X1 = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        string _X2;
        public string X2
        {
            get { return _X2; }
            set
            {
                _X2 = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        string _X3;
        public string X3
        {
            get { return _X3; }
            set
            {
                _X3 = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// The commands exist before the window assigns this object as its DataContext, so bindings
        /// find them at once.
        /// </summary>
        public ConfigurationContext(ConfigurationWindow window)
        {
            this.window = window;
            this.CJPropertyList = new ObservableCollection<CJProperty>();
            this.CJPropertyAllList = new ObservableCollection<CJProperty>();
            this.Create_LoadCommand();
            this.Create_LoadCJxCommand();
            this.Create_ReadCommand();
            this.Create_WriteCommand();
        }

        /// <summary>
        /// Opens the picker and copies the chosen record into CJPropertyList. With cj null or
        /// blank, all eight slots are rebuilt starting at the chosen row; with a slot name such as
        /// CJ3, only that slot is replaced.
        /// </summary>
        private void SelectCJProperty(string cj)
        {
            CJPropertyWindow cjPropertyWindow = new CJPropertyWindow(this);
            // Nothing changes, and commands are not refreshed, when the picker is cancelled or
            // returns -1.
            if (cjPropertyWindow.ShowDialog() == true && this.CJPropertyAllIndex >= 0)
            {
                int newIndex = this.CJPropertyAllIndex;

                if (string.IsNullOrWhiteSpace(cj))
                {
                    int newCJ = 1;
                    CJPropertyList.Clear();

                    // Example: with ten records and row 4 chosen, rows 4 to 9 become CJ1 to CJ6,
                    // and CJ7 and CJ8 get new empty records.
                    while (newCJ <= 8)
                    {
                        if (newIndex < CJPropertyAllList.Count)
                        {
                            // Renumbers the shared record itself, so the same object in
                            // CJPropertyAllList shows the new CJ number too.
                            CJPropertyAllList[newIndex].CJNumber = newCJ;
                            newCJ++;
                            CJPropertyList.Add(CJPropertyAllList[newIndex]);
                            newIndex++;
                        }
                        else
                        {
                            CJProperty newCJProperty = new CJProperty();
                            newCJProperty.CJNumber = newCJ;
                            newCJ++;
                            CJPropertyList.Add(newCJProperty);
                        }
                    }
                }
                else
                {
                    // Two characters are skipped, so "CJ5" gives 5. Missing slots before it are
                    // filled with null, which Write skips, keeping the device's record there.
                    int numCJ = Int32.Parse(cj.Substring(2));
                    while (CJPropertyList.Count < numCJ)
                        CJPropertyList.Add(null);
                    // Replaces whatever was in that slot, and the record's CJNumber now follows
                    // the slot it was put in.
                    CJPropertyAllList[newIndex].CJNumber = numCJ;
                    CJPropertyList[numCJ - 1] = CJPropertyAllList[newIndex];
                }
                this.RefreshCommands();
            }
        }

        /// <summary>
        /// Only LoadCJxCommand has a condition here; its availability follows the size of
        /// CJPropertyAllList.
        /// </summary>
        private void RefreshCommands()
        {
            ((DelegateCommand)LoadCJxCommand).RaiseCanExecuteChanged();
        }

        public ICommand LoadCommand { get; internal set; }

        private void Create_LoadCommand()
        {
            this.LoadCommand = new DelegateCommand(this.Execute_LoadCommand, this.CanExecute_LoadCommand);
        }

        private bool CanExecute_LoadCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Picks a spreadsheet, replaces CJPropertyAllList with its rows, then opens the picker to
        /// fill all eight slots.
        /// </summary>
        private void Execute_LoadCommand(object parameter)
        {
            MsgError = "";
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.DefaultExt = "xlsx";
                openFileDialog.Filter = "Excel CJ property files (*.xlsx)|*.xlsx|All files (*.*)|*.*";
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string cfgPath = openFileDialog.FileName;
                    IList<CJProperty> myIList = ManagerExcelFile.LoadCJPropertyFile(cfgPath);
                    // A file that yields no rows, or null, keeps the previously loaded records,
                    // and the picker still opens over them.
                    if(myIList != null && myIList.Count > 0)
                    {
                        this.CJPropertyAllList.Clear();
                        foreach (CJProperty cjProperty in myIList)
                            CJPropertyAllList.Add(cjProperty);
                    }
               
                    SelectCJProperty(null);
                }
            }
            catch (Exception ex)
            {
                MsgError = ex.Message;
            }
        }

        public ICommand LoadCJxCommand { get; internal set; }

        private void Create_LoadCJxCommand()
        {
            this.LoadCJxCommand = new DelegateCommand(this.Execute_LoadCJxCommand, this.CanExecute_LoadCJxCommand);
        }

        /// <summary>
        /// A null parameter or CJ1 needs at least one loaded record; any other CJn needs at least
        /// n. Example: CJ4 is enabled once four records are loaded.
        /// </summary>
        private bool CanExecute_LoadCJxCommand(object parameter)
        {
            if (parameter == null || parameter.ToString() == "CJ1")
                return CJPropertyAllList.Count > 0;
            else if (parameter != null && CJPropertyAllList != null)
            {
                // As in SelectCJProperty, two leading characters are dropped; a parameter with
                // nothing numeric after them throws.
                int numCJ = Int32.Parse(parameter.ToString().Substring(2));
                return CJPropertyAllList.Count >= numCJ;
            }
            else
                return false;
        }

        private void Execute_LoadCJxCommand(object parameter)
        {
            MsgError = "";

            // A null parameter becomes a null slot name, which rebuilds all eight slots.
            string cj = parameter == null ? null : parameter.ToString();

            SelectCJProperty(cj);
        }

        public ICommand ReadCommand { get; internal set; }

        private void Create_ReadCommand()
        {
            this.ReadCommand = new DelegateCommand(this.Execute_ReadCommand, this.CanExecute_ReadCommand);
        }

        private bool CanExecute_ReadCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Reads the device configuration into the view: serial number, manufacturer, X0 to X3 and
        /// the CJ slots.
        /// </summary>
        private void Execute_ReadCommand(object parameter)
        {
            MsgError = "";

            // Each read uses a new connection set up from the port settings the application saved.
            AppGlobal.sc = new SerialCommunication();

            try
            {
                AppGlobal.ReadAppSerialPortSetup(AppGlobal.sc);
                AppGlobal.sc.open();

                AppGlobal.protocol = new CalnoFenProtocol(AppGlobal.sc, AppGlobal.Timeout, AppGlobal.ReintentosPorTimeout);

                uint serialNumber;
                byte manufacturer;
                string x0, x1, x2, x3;
                List<CJProperty> list = new List<CJProperty>();

                // Cleared before the exchange, so a failed read leaves the slot list empty rather
                // than showing earlier slots.
                CJPropertyList.Clear();

                int myResult = AppGlobal.protocol.ReadConfig(out serialNumber, out manufacturer, out x0, out x1, out x2, out x3, list);
                // Zero means success; any other code is turned into text by CalnoFenErrorCodes.
                if (myResult == 0)
                {
                    // OldSerialNumber is assigned first, so the SerialNumber setter sees matching
                    // values and shows the number in black.
                    this.SerialNumber = this.OldSerialNumber =serialNumber;
                    // Only a manufacturer byte of 0 gives the first name; every other value gives
                    // the second.
                    if (manufacturer == 0)
                        this.Manufacturer = "Jalmevex";
                    else
                        this.Manufacturer = "Vellelia";
                    this.X0 = x0;
                    this.X1 = x1;
                    this.X2 = x2;
                    this.X3 = x3;

                    if (list != null && list.Count > 0)
                    {
                        foreach (CJProperty cjProperty in list)
                        {               
                            this.CJPropertyList.Add(cjProperty);
                        }
                    }
                }
                else
                    MsgError = CalnoFenErrorCodes.GetErrorMsg(myResult);

            }
            catch (Exception ex)
            {
                MsgError = ex.Message;
            }

            this.RefreshCommands();

            // The port is closed and the shared reference cleared after success or failure, so the
            // wait loops in MainContext, which poll AppGlobal.sc, can end.
            if (AppGlobal.sc != null)
            {
                AppGlobal.sc.close();
                AppGlobal.sc = null;
            }
        }

        public ICommand WriteCommand { get; internal set; }

        private void Create_WriteCommand()
        {
            this.WriteCommand = new DelegateCommand(this.Execute_WriteCommand, this.CanExecute_WriteCommand);
        }

        private bool CanExecute_WriteCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Sends the shown serial number, manufacturer and CJ slots to the device over a new
        /// connection; X0 to X3 are not sent.
        /// </summary>
        private void Execute_WriteCommand(object parameter)
        {
            MsgError = "";

            AppGlobal.sc = new SerialCommunication();

            try
            {
                AppGlobal.ReadAppSerialPortSetup(AppGlobal.sc);
                AppGlobal.sc.open();

                AppGlobal.protocol = new CalnoFenProtocol(AppGlobal.sc, AppGlobal.Timeout, AppGlobal.ReintentosPorTimeout);

                // The manufacturer bit as Execute_ReadCommand maps it: 1 shows the second name.
                byte manufacturer = (byte)(this.Manufacturer == "Vellelia" ? 1 : 0);

                // A copy of the slot list is passed, null slots included, so the device call gets
                // its own list rather than the bound collection.
                int myResult = AppGlobal.protocol.WriteConfig(this.SerialNumber, manufacturer, new List<CJProperty>(CJPropertyList));
                // Marking the serial number as written turns it back to black.
                if (myResult == 0)
                    this.SerialNumber = this.OldSerialNumber = this.SerialNumber;
                else
                    MsgError = CalnoFenErrorCodes.GetErrorMsg(myResult);
            }
            catch (Exception ex)
            {
                MsgError = ex.Message;
            }

            // Same cleanup as after a read: close the port and clear AppGlobal.sc whatever the
            // result.
            if (AppGlobal.sc != null)
            {
                AppGlobal.sc.close();
                AppGlobal.sc = null;
            }
        }
    }
}
