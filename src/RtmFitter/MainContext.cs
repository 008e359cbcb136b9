/*
 * View model of the main window. It holds an action log and an error message, reads the device's
 * general configuration over the serial port, and opens the adjustment, configuration and test
 * dialogs and the port setup. After each of those three dialogs closes, its command blocks until
 * AppGlobal.sc is cleared or its port reports closed. The constructor stores itself in a static
 * field, so ClearAction and AddAction act on the most recently built instance and need one to
 * exist first.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Threading;

using System.Collections.ObjectModel;
using System.Windows.Media;
using GUI.Controllers;
using RtmFitter.CalnoFen;

namespace RtmFitter
{
    public class MainContext : INotifyPropertyChanged
    {
        MainWindow window;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChangedEvent(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public ObservableCollection<string> Actions { get; set; }

        string _MsgError;
        public string MsgError
        {
            get { return _MsgError; }
            set
            {
                _MsgError = value;

                // Blank text gives the box the window's background, and any message highlights it.
                if (string.IsNullOrWhiteSpace(_MsgError))
                    window.MsgErrorTextBox.Background = this.window.Background;
                else
                    window.MsgErrorTextBox.Background = Brushes.LightYellow;

                RaisePropertyChangedEvent("MsgError");
            }
        }

        static MainContext context;

        public MainContext(MainWindow window)
        {
            this.window = window;
            context = this;
            this.Actions = new ObservableCollection<string>();

            this.CreateAdjustmentCommand();
            this.CreateConfigurationCommand();
            this.CreateTestCommand();
            this.CreatePCPortCommand();
        }

        public static void ClearAction()
        {
            context.Actions.Clear();
        }

        /// <summary>
        /// Adds on the main window's dispatcher, because the adjustment writes call it from their
        /// read thread.
        /// </summary>
        public static void AddAction(string msg)
        {
            // Invoke waits until the item has been added on the UI thread, so the caller blocks
            // until the dispatcher runs it.
            context.window.Dispatcher.Invoke(new Action(() => context.Actions.Add(msg)));
        }

        /// <summary>
        /// Reads the device's general configuration with the saved port setup and stores it in
        /// AppGlobal.Config.GeneralConfig only when the protocol returns 0. Otherwise the global
        /// keeps its previous value and MsgError shows the error.
        /// </summary>
        public void LeerGlobalConfig()
        {
            try
            {
                // Shown while the read runs, then replaced by empty text or the error once it
                // finishes.
                MsgError = "Reading RTM Config...";

                AppGlobal.sc = new GUI.Controllers.SerialCommunication();
                AppGlobal.ReadAppSerialPortSetup(AppGlobal.sc);
                AppGlobal.sc.open();
                AppGlobal.protocol = new CalnoFenProtocol(AppGlobal.sc, AppGlobal.Timeout, AppGlobal.ReintentosPorTimeout);

                RTMGeneralConfig gc;
                int myResult = AppGlobal.protocol.ReadGeneralConf(out gc);
                if (myResult == 0)
                {
                    AppGlobal.Config.GeneralConfig = gc;
                    this.MsgError = "";
                }
                else
                {
                    this.MsgError = CalnoFenErrorCodes.GetErrorMsg(myResult);
                }
            }
            catch (Exception e)
            {
                MsgError = e.Message;
            }
            finally
            {
                // Close failures are ignored so they cannot replace the read's message;
                // AppGlobal.sc is closed but keeps its reference.
                try
                {
                    if (AppGlobal.sc != null)
                        AppGlobal.sc.close();
                }
                catch
                {
                }
            }
        }

        public ICommand AdjustmentCommand { get; internal set; }

        private void CreateAdjustmentCommand()
        {
            this.AdjustmentCommand = new DelegateCommand(this.ExecuteAdjustmentCommand, this.CanExecuteAdjustmentCommand);
        }

        private bool CanExecuteAdjustmentCommand(object parameter)
        {
            return true;
        }

        private void ExecuteAdjustmentCommand(object parameter)
        {
            try
            {
                this.MsgError = "";

                string message = "You are going in adjust mode. An inadequate manipulation can damage the adjustment of the equipment. Do you want to continue?";
                string title = "RtmFitter Ajust Warning";
                MessageBoxButton buttons = MessageBoxButton.YesNoCancel;
                MessageBoxImage icon = MessageBoxImage.Exclamation;
                // Only Yes opens the adjustment window. No and Cancel return, and closing the box
                // counts as Cancel.
                switch (MessageBox.Show(message, title, buttons, icon))
                {
                    case MessageBoxResult.Yes:
                        break;
                    case MessageBoxResult.No:
                    case MessageBoxResult.Cancel:
                        return;
                }

                AdjustmentWindow adjustmentWindow = new AdjustmentWindow();
                adjustmentWindow.ShowDialog();
                // Blocks the UI thread, polling every 100 ms, until the shared connection is
                // cleared or closed.
                while ((AppGlobal.sc != null) && (AppGlobal.sc.sp.IsOpen))
                    Thread.Sleep(100);
            }
            catch (Exception ex)
            {
                MsgError = ex.Message;
            }
        }

        public ICommand ConfigurationCommand { get; internal set; }

        private void CreateConfigurationCommand()
        {
            this.ConfigurationCommand = new DelegateCommand(this.ExecuteConfigurationCommand, this.CanExecuteConfigurationCommand);
        }

        private bool CanExecuteConfigurationCommand(object parameter)
        {
            return true;
        }

        private void ExecuteConfigurationCommand(object parameter)
        {
            try
            {
                this.MsgError = "";

                ConfigurationWindow configurationWindow = new ConfigurationWindow();
                configurationWindow.ShowDialog();
                while ((AppGlobal.sc != null) && (AppGlobal.sc.sp.IsOpen))
                    Thread.Sleep(100);

            }
            catch (Exception ex)
            {
                MsgError = ex.Message;
            }
        }

        public ICommand TestCommand { get; internal set; }

        private void CreateTestCommand()
        {
            this.TestCommand = new DelegateCommand(this.ExecuteTestCommand, this.CanExecuteTestCommand);
        }

        private bool CanExecuteTestCommand(object parameter)
        {
            return true;
        }

        private void ExecuteTestCommand(object parameter)
        {
            try
            {
                this.MsgError = "";

                TestWindow testWindow = new TestWindow();
                testWindow.ShowDialog();
                // Same wait as after the adjustment window.
                while ((AppGlobal.sc != null) && (AppGlobal.sc.sp.IsOpen))
                    Thread.Sleep(100);
            }
            catch (Exception ex)
            {
                MsgError = ex.Message;
            }
        }

        public ICommand PCPortCommand { get; internal set; }

        private void CreatePCPortCommand()
        {
            this.PCPortCommand = new DelegateCommand(this.ExecutePCPortCommand, this.CanExecutePCPortCommand);
        }

        private bool CanExecutePCPortCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Lets the user edit the port setup, stores the new timeout and retry values in AppGlobal,
        /// saves the setup, and then rereads the general configuration with it.
        /// </summary>
        private void ExecutePCPortCommand(object parameter)
        {
            try
            {
                this.MsgError = "";

                SerialCommunication sc = new SerialCommunication();
                // If the saved setup cannot be read, the dialog starts from the instance's own
                // settings.
                try
                {
                    AppGlobal.ReadAppSerialPortSetup(sc);
                }
                catch
                {
                }
                int Timeout = AppGlobal.Timeout;
                int ReintentosPorTimeout = AppGlobal.ReintentosPorTimeout;
                // Timeout and ReintentosPorTimeout are passed by reference so configureComm can
                // return changed values, which are copied back to AppGlobal.
                sc.configureComm(ref Timeout, ref ReintentosPorTimeout);
                AppGlobal.Timeout = Timeout;
                AppGlobal.ReintentosPorTimeout = ReintentosPorTimeout;
                AppGlobal.WriteAppSerialPortSetup(sc);

                // A failed reread shows its error through LeerGlobalConfig's own catch, not this
                // one.
                this.LeerGlobalConfig();
            }
            catch (Exception ex)
            {
                MsgError = ex.Message;
            }
        }


    }
}
