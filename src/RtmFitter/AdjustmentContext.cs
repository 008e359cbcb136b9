/*
 * View model for the adjustment window. It exposes the shared device configuration in
 * AppGlobal.Config as bindable properties for three reading tabs (mV, R400, R4K) and a
 * cold-junction tab, and it turns captured readings into alpha and beta coefficients. One
 * background loop, DoReadThread, owns the serial port and the protocol object. Each pass it reads
 * the internal temperature when the timer has flagged it, runs the single queued ThreadAction,
 * then polls the current tab's channel or cold-junction blocks. Every device request a command
 * makes is queued in ThreadAction, and results return to the window through Dispatcher.Invoke.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GUI.Controllers;
using RtmFitter.CalnoFen;

namespace RtmFitter
{
    /// <summary>
    /// Many properties here have no backing field and read or write AppGlobal.Config directly.
    /// Raising PropertyChanged by name is therefore the only way the bound window learns that a
    /// value changed underneath it, which is why setters and the Refresh methods raise names of
    /// properties other than their own.
    /// </summary>
    public class AdjustmentContext : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every setter passes its own property name here. Most obtain it from
        /// MethodBase.GetCurrentMethod().Name.Substring(4), which drops the four-character "set_"
        /// prefix, so "set_mVReading" becomes "mVReading". When no handler is attached, nothing
        /// happens.
        /// </summary>
        protected void RaisePropertyChangedEvent(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The context paints named controls of this window directly, such as reading text boxes
        /// and zero/span text boxes. Every cross-thread update goes through this window's
        /// Dispatcher. The IsClosing checks before Invoke skip UI work while the window is shutting
        /// down.
        /// </summary>
        private AdjustmentWindow window = null;

        /// <summary>
        /// Tab 3 is the cold-junction tab. The same number is used as a TabIndex value and as the
        /// slot passed to GetChannelIndex/SetChannelIndex, so the CJ tab keeps its own selected
        /// channel next to slots 0, 1 and 2 used by the mV, R400 and R4K tabs.
        /// </summary>
        public const int CJTabIndex = 3;

        /// <summary>
        /// The two brushes alternate as the colour of fresh readings. ReadingColorIndex and
        /// TemperatureColorIndex step through 0 and 1 and wrap at NumReadingColors, so a new value
        /// changes colour even when its text is identical to the previous one.
        /// </summary>
        readonly SolidColorBrush[] ReadColors = new SolidColorBrush[] { Brushes.Blue, Brushes.Green };
        private const int NumReadingColors = 2;

        /// <summary>
        /// Interval of dispatcherTimer. A tick only sets IsPendingTemperatureRead. The actual
        /// request is made by the read thread at the start of its next pass, so it can come later
        /// than 10 seconds if a queued action or a channel read is slow.
        /// </summary>
        private const int TemperatureRefreshIntervalSec = 10;

        /// <summary>
        /// ReadThread is replaced each time ReadThreadIsOn is set to true. It is kept only as the
        /// reference to the thread last started.
        /// </summary>
        private Thread ReadThread = null;
        /// <summary>
        /// This is a one-slot mailbox between the UI thread, which assigns it in command handlers,
        /// and the read thread, which runs it. Each queued action sets it back to null when done. A
        /// command issued before the loop picks up the previous one replaces it, and the earlier
        /// action never runs. It is volatile because both threads read and write it.
        /// </summary>
        private volatile Action ThreadAction = null;

        /// <summary>
        /// These are incremented on the read thread and read inside Dispatcher.Invoke on the UI
        /// thread, hence volatile.
        /// </summary>
        private volatile int ReadingColorIndex = 0;
        private volatile int TemperatureColorIndex = 0;
        public volatile DispatcherTimer dispatcherTimer;

        /// <summary>
        /// The Zero and Span commands fill these four values. The V values are the displayed
        /// readings parsed at capture time, and the R values are the real values the user had
        /// typed. Calc and Write combine all four with the device's current adjustment.
        /// </summary>
        private decimal mVzeroV;
        private decimal mVzeroR;
        private decimal mVspanV;
        private decimal mVspanR;
        /// <summary>
        /// These start at decimal.MinValue, so any real value the user enters differs from them and
        /// its text box turns red until the first Zero or Span capture stores a matching value.
        /// </summary>
        private decimal mVOldRealZero = decimal.MinValue;
        private decimal mVOldRealSpan = decimal.MinValue;
        private decimal mVOldAlpha = decimal.MinValue;
        private decimal mVOldBeta = decimal.MinValue;
        /// <summary>
        /// This is the re-entry guard for the mV_Is1mA setter. It is set while the setter runs and
        /// cleared on both of its exits.
        /// </summary>
        private volatile bool mV_isRefresh_mA = false;

        private float OldCJManual = float.MinValue;

        /// <summary>
        /// These have the same roles as the mV capture fields above, for the R400 tab's Zero, Span,
        /// Calc and Write commands.
        /// </summary>
        private decimal R400zeroV;
        private decimal R400zeroR;
        private decimal R400spanV;
        private decimal R400spanR;
        private decimal R400OldRealZero = decimal.MinValue;
        private decimal R400OldRealSpan = decimal.MinValue;
        private decimal R400OldAlpha = decimal.MinValue;
        private decimal R400OldBeta = decimal.MinValue;
        /// <summary>
        /// This is the re-entry guard for the R400_Is1mA setter.
        /// </summary>
        private volatile bool R400_isRefresh_mA = false;

        /// <summary>
        /// These have the same roles as the mV capture fields above, for the R4K tab.
        /// </summary>
        private decimal R4KzeroV;
        private decimal R4KzeroR;
        private decimal R4KspanV;
        private decimal R4KspanR;
        private decimal R4KOldRealZero = decimal.MinValue;
        private decimal R4KOldRealSpan = decimal.MinValue;
        private decimal R4KOldAlpha = decimal.MinValue;
        private decimal R4KOldBeta = decimal.MinValue;
        /// <summary>
        /// This is the re-entry guard for the R4K_Is1mA setter.
        /// </summary>
        private volatile bool R4K_isRefresh_mA = false;

        /// <summary>
        /// This is a clone of GeneralConfig taken when the CJ tab is entered, before its settings
        /// are forced. The TabIndex setter restores it and sets it back to null when the tab is
        /// left, so it is non-null only while the CJ tab is current.
        /// </summary>
        public RTMGeneralConfig Old_CJ_GeneralConfig = null;

        /// <summary>
        /// This starts true, so the first loop pass reads the temperature without waiting for the
        /// first timer tick. After that, only dispatcherTimer_Tick sets it true and only the read
        /// thread clears it.
        /// </summary>
        private volatile bool IsPendingTemperatureRead = true;
        private volatile string _InternalTemperature = "";
        /// <summary>
        /// The read thread assigns this only inside Dispatcher.Invoke, so change notifications
        /// reach the binding on the UI thread.
        /// </summary>
        public string InternalTemperature { get{return _InternalTemperature;} 
            set {_InternalTemperature=value; RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4)); }}


        private string _MsgError;
        /// <summary>
        /// Any thread may set this, because the setter marshals synchronously onto the window's
        /// dispatcher. While the window is closing, the assignment is dropped entirely and the
        /// field keeps its old value. An empty or whitespace message restores the window's
        /// background on the text box, and anything else highlights it light yellow. Commands
        /// assign "" first to clear a previous error.
        /// </summary>
        public string MsgError { 
            get { return _MsgError; }
            set { if(!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                {
                    _MsgError = value;
                    if (String.IsNullOrWhiteSpace(_MsgError)) window.MsgErrorTextBox.Background = window.Background;
                    else window.MsgErrorTextBox.Background = Brushes.LightYellow;
                    RaisePropertyChangedEvent(nameof(MsgError));
                })); } }


        /// <summary>
        /// The tab index lives in AppGlobal.Config.TabIndex rather than a field, so Ajust_ListBox
        /// and the read thread see the same value. The setter order matters: restore the CJ
        /// snapshot if leaving tab 3, store the new index, snapshot and force settings if entering
        /// tab 3, notify, then Refresh, which reads the stored index.
        /// </summary>
        public int TabIndex { get{ return AppGlobal.Config.TabIndex;} 
            set {
                // This also runs when tab 3 is assigned while already on tab 3. The user settings
                // are restored first and then snapshotted again below, so the snapshot never
                // captures the forced CJ values.
                if (AppGlobal.Config.TabIndex == CJTabIndex && Old_CJ_GeneralConfig!=null)
                {
                    AppGlobal.Config.GeneralConfig = Old_CJ_GeneralConfig.Clone();
                    Old_CJ_GeneralConfig = null;
                }
         
                AppGlobal.Config.TabIndex= value;

                if (value == CJTabIndex) //Thermocouple configuration
                {
                    // The clone is taken before the flags are forced, so leaving the tab brings
                    // back the user's isolated-TC, filter, units and decimals settings. These
                    // forced values are what the read thread sends with WriteGeneralConf while the
                    // CJ tab is shown.
                    Old_CJ_GeneralConfig = AppGlobal.Config.GeneralConfig.Clone();
                    AppGlobal.Config.GeneralConfig.Isolated_TC_Flag = true;
                    AppGlobal.Config.GeneralConfig.Filter_Flags = 1;
                    AppGlobal.Config.GeneralConfig.Units_Flags = 0; //ºC

                    AppGlobal.Config.GeneralConfig.Decimales=1;
                }

                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));

                // Refresh raises the selected tab's properties and, for tabs 0 to 2, rebuilds its
                // lists through Ajust_ListBox.
                Refresh();
            }
        }

        private volatile bool _ReadThreadIsOn=false;
        /// <summary>
        /// Each assignment of true starts a new thread running DoReadThread. Assigning false only
        /// clears the flag. The running loop checks it between steps, so it stops after the device
        /// call in progress, and its finally block then closes the serial port and the window.
        /// </summary>
        public bool ReadThreadIsOn { get{ return _ReadThreadIsOn;} 
            set {_ReadThreadIsOn = value;
                if (_ReadThreadIsOn) {
                    ReadThread = new Thread(new ThreadStart(DoReadThread));
                    ReadThread.Start();
                }
                else {
                }
            } 
        }

        public CalnoFenConfig Config
        {
            get {return AppGlobal.Config;}
        }

        /// <summary>
        /// This is the flat channel number used by the per-channel config accessors, computed as
        /// group * 8 + channel. The mV group is always 0, so channel 5 gives 5, and group 1 with
        /// channel 3 gives 11. If either part is negative, such as an unset channel index of -1, it
        /// returns 250.
        /// </summary>
        private byte mV_CalcTotalChannelIndex()
        {
            int ch=mV_Channel_Index;
            int grupo_ =mV_Grupo;
            if (ch >= 0 && grupo_ >= 0)
            {
                return (byte)(grupo_ * 8 + ch);
            }
            else 
                return 250;
        }


        /// <summary>
        /// Reads and writes the cold-junction byte of whichever channel is selected on the mV tab.
        /// Changing mV_Channel_Index changes which slot this property shows.
        /// </summary>
        public byte mV_Config_CJ
        {
            get
            {
               return Config.GetCJ_Config(mV_CalcTotalChannelIndex());
            }

            set
            {
                 Config.SetCJ_Config(mV_CalcTotalChannelIndex(), value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }

        }

        /// <summary>
        /// Same as mV_Config_CJ but for the wire configuration byte of the selected mV channel.
        /// </summary>
        public byte mV_Config_Wire_Config
        {
            get
            {
                return Config.GetWire_Config(mV_CalcTotalChannelIndex());

            }

            set
            {
                 Config.SetWire_Config(mV_CalcTotalChannelIndex(), value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }

        }

        /// <summary>
        /// This writes straight into the shared GeneralConfig. The read thread sends the whole
        /// GeneralConfig to the device on every polling pass of tabs 0 to 3, so a change takes
        /// effect at the next reading without a separate write.
        /// </summary>
        public bool Config_Isolated_TC_Flag
        {
            get {
                return Config.GeneralConfig.Isolated_TC_Flag;
            }

            set { Config.GeneralConfig.Isolated_TC_Flag = value;
                  RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }

        }

        /// <summary>
        /// Like the other Config_ flags, this only changes the in-memory GeneralConfig, which the
        /// read thread sends on its next polling pass.
        /// </summary>
        public bool Config_Permanent_Power_Flag
        {
            get {
                return Config.GeneralConfig.Permanent_Power_Flag;
            }

            set { Config.GeneralConfig.Permanent_Power_Flag = value;
                  RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }

        }

        /// <summary>
        /// On entering the CJ tab the TabIndex setter forces this to 1, and leaving the tab
        /// restores the previous value.
        /// </summary>
        public byte Config_Filter_Flags
        {
            get { return Config.GeneralConfig.Filter_Flags; }

            set { Config.GeneralConfig.Filter_Flags = value;
                  RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }

        }

        /// <summary>
        /// The UI value is the reverse of Decimales: Decimales 0, 1 and 2 appear as 2, 1 and 0. The
        /// setter applies the same mapping back, so choosing 2 stores Decimales 0.
        /// </summary>
        public byte Config_Decimals
        {
            get { return (byte) (2 - Config.GeneralConfig.Decimales); }

            set { Config.GeneralConfig.Decimales = (short) (2 - value);
                  RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }

        }


#region mV
        /// <summary>
        /// The getter always returns 0. The setter re-asserts group slot 0 = 0, then saves the
        /// selected channel's sensor code. Only when the incoming value differs from 0 does it
        /// rebuild the lists and write the saved code back. A binding that pushes 0 therefore only
        /// raises a notification.
        /// </summary>
        public int mV_Grupo
        {
            get
            {
                return 0; //mV => 0
            }

            set
            {
                int oldg = mV_Grupo;
                AppGlobal.Config.SetGroupIndex(0, 0);
                byte sondatype = AppGlobal.Config.GetSensor(mV_CalcTotalChannelIndex());

                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
                if (oldg != value)
                {
                    Ajust_ListBox();
                    AppGlobal.Config.SetSensor(mV_CalcTotalChannelIndex(), sondatype);
                    RaisePropertyChangedEvent("mV_SensorType_Index");
                }
            }
        }


        /// <summary>
        /// The selected mV channel is stored in AppGlobal.Config slot 0. The setter also notifies
        /// the group, sensor and electric/temperature properties because their values depend on
        /// which channel is selected.
        /// </summary>
        public int mV_Channel_Index
        {
            get
            {
                return AppGlobal.Config.GetChannelIndex(0);
            }

            set { AppGlobal.Config.SetChannelIndex(0, value);
                  RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
                  RaisePropertyChangedEvent("mV_Grupo");
                  RaisePropertyChangedEvent("mV_SensorType_Index");
                  RaisePropertyChangedEvent("mv_Electric");
                  RaisePropertyChangedEvent("mv_Temperature");
            }
        }

        /// <summary>
        /// Ajust_ListBox clears and refills this with eight entries, "Channel 1" to "Channel 8".
        /// Their positions 0 to 7 are the channel index.
        /// </summary>
        public ObservableCollection<string> mV_Channel_Items { get; set; }

        /// <summary>
        /// The getter maps the stored sensor code of the selected channel to the item in
        /// mV_SensorType_Items with the same RTMCode. It returns null if no item matches, for
        /// example while the list is still empty. Setting null stores code 0.
        /// </summary>
        public RTMSonda mV_SensorType_Index
        {
            get
            {
                int key = AppGlobal.Config.GetSensor(mV_CalcTotalChannelIndex());
                return mV_SensorType_Items.FirstOrDefault(p => p.RTMCode == key);
            }

            set
            {
                if (value == null) AppGlobal.Config.SetSensor(mV_CalcTotalChannelIndex(), 0);
                else AppGlobal.Config.SetSensor(mV_CalcTotalChannelIndex(), value.RTMCode);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }
        public ObservableCollection<RTMSonda> mV_SensorType_Items { get; set; }



        /// <summary>
        /// The getter always reports true. The setter writes the value as the selected channel's
        /// electric flag, and mv_Temperature below writes the inverse, so choosing Temperature
        /// stores false.
        /// </summary>
        public bool mv_Electric
        {
            get
            {
                return true;
            }

            set
            {
                AppGlobal.Config.SetElectric_Config(mV_CalcTotalChannelIndex(), value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        public bool mv_Temperature
        {
            get
            {
                return false;
            }

            set
            {
                AppGlobal.Config.SetElectric_Config(mV_CalcTotalChannelIndex(), !value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// This is stored inverted: the property is true when GetResistence_Config returns false,
        /// and the setter stores !value. R400_IsR400 and R4K_IsR400 write the stored values that
        /// this property reads as true and false respectively.
        /// </summary>
        public bool mV_IsR400
        {
            get
            {
               if (mV_CalcTotalChannelIndex() == -1) return false;
               return !AppGlobal.Config.GetResistence_Config(mV_CalcTotalChannelIndex());
            }

            set
            {
                if (mV_CalcTotalChannelIndex() == -1) return;
                AppGlobal.Config.SetResistence_Config(mV_CalcTotalChannelIndex(), !value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }

        }

        /// <summary>
        /// This is stored inverted: true means GetIntensity_Config is false. The guard flag makes a
        /// nested assignment, such as one triggered while this setter's own notification is being
        /// handled, return at once. The flag is cleared on both exit paths so later assignments are
        /// not blocked.
        /// </summary>
        public bool mV_Is1mA
        {
            get
            {
              if (mV_CalcTotalChannelIndex() == -1) return false;
              return !AppGlobal.Config.GetIntensity_Config(mV_CalcTotalChannelIndex());
            }

            set
            {

                if (mV_isRefresh_mA) return;
                mV_isRefresh_mA = true;

                if (mV_CalcTotalChannelIndex() == -1)
                {
                    mV_isRefresh_mA = false;
                    return;
                }

                AppGlobal.Config.SetIntensity_Config(mV_CalcTotalChannelIndex(), !value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
                mV_isRefresh_mA=false;

            }

        }


        /// <summary>
        /// All four tabs bind their units selector to the same GeneralConfig.Units_Flags, so a
        /// change on one tab shows on the others. The int from the selector is truncated to a byte.
        /// </summary>
        public int mV_Units_Index
        {
            get { return AppGlobal.Config.GeneralConfig.Units_Flags; }

            set
            {
                AppGlobal.Config.GeneralConfig.Units_Flags = (byte)value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// Both start Hidden. Ajust_ListBox sets Add1 to Visible and Add2 to Hidden when it runs
        /// for the mV tab.
        /// </summary>
        private volatile Visibility _mV_Canvas_Add1_Visibility=Visibility.Hidden;
        private volatile Visibility _mV_Canvas_Add2_Visibility = Visibility.Hidden;

        public Visibility mV_Canvas_Add1_Visibility
        {
            get { return _mV_Canvas_Add1_Visibility; }

            set
            {
                _mV_Canvas_Add1_Visibility=value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        public Visibility mV_Canvas_Add2_Visibility
        {
            get { return _mV_Canvas_Add2_Visibility; }

            set
            {
                _mV_Canvas_Add2_Visibility=value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// The read thread writes this text through Dispatcher.Invoke after each successful
        /// reading. The Zero and Span commands parse it with the invariant culture, so it must hold
        /// a plain number such as "12.345" when they run. The initial "0.0" parses to 0.
        /// </summary>
        private string _mVReading = "0.0";
        public string mVReading { 
            get { return _mVReading; } 
            set { _mVReading = value; 
                  RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4)); }
              }

        private string _mVReadingUnit = "";
        public string mVReadingUnit { 
            get { return _mVReadingUnit; } 
            set { _mVReadingUnit = value; 
                  RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4)); }
          }

        /// <summary>
        /// The setter paints the zero text box red while the value differs from the one stored by
        /// the last Zero capture, and black when it matches. It touches a window control directly,
        /// so it must be set on the UI thread.
        /// </summary>
        private decimal _mVRealZero;
        public decimal mVRealZero
        {
            get { return _mVRealZero; }

            set
            {
                _mVRealZero = value;
                if (mVOldRealZero != _mVRealZero) window.mVZeroTextBox.Foreground = Brushes.Red;
                else window.mVZeroTextBox.Foreground = Brushes.Black;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// The same red/black rule as mVRealZero, against the value stored by the last Span
        /// capture.
        /// </summary>
        private decimal _mVRealSpan;
        public decimal mVRealSpan
        {
            get { return _mVRealSpan; }

            set
            {
                _mVRealSpan = value;
                if (mVOldRealSpan != _mVRealSpan) window.mVRealSpanTextBox.Foreground = Brushes.Red;
                else window.mVRealSpanTextBox.Foreground = Brushes.Black;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// This holds the coefficient shown on the mV tab. The Read command loads it from the
        /// device, Calc fills it with a computed value, and Write fills it and then sends it.
        /// </summary>
        private decimal _mVAlpha;
        public decimal mVAlpha
        {
            get { return _mVAlpha; }
            set
            {
                _mVAlpha = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// This is the companion coefficient to mVAlpha and follows the same Read, Calc and Write
        /// flow.
        /// </summary>
        private decimal _mVBeta;
        public decimal mVBeta
        {
            get { return _mVBeta; }
            set
            {
                _mVBeta = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }
#endregion

#region R400
        /// <summary>
        /// This is the R400 tab's counterpart of mVReading. It is written by the read thread and
        /// parsed by the R400 Zero and Span commands with the invariant culture.
        /// </summary>
        private string _R400Reading = "0.0";
        public string R400Reading
        {
            get { return _R400Reading; }
            set
            {
                _R400Reading = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        private string _R400ReadingUnit = "";
        public string R400ReadingUnit
        {
            get { return _R400ReadingUnit; }
            set
            {
                _R400ReadingUnit=value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// The same red/black rule as mVRealZero, compared against R400OldRealZero.
        /// </summary>
        private decimal _R400RealZero;
        public decimal R400RealZero
        {
            get { return _R400RealZero; }

            set
            {
                _R400RealZero = value;
                if (R400OldRealZero != _R400RealZero) window.R400ZeroTextBox.Foreground = Brushes.Red;
                else window.R400ZeroTextBox.Foreground = Brushes.Black;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// The same red/black rule, compared against R400OldRealSpan.
        /// </summary>
        private decimal _R400RealSpan;
        public decimal R400RealSpan
        {
            get { return _R400RealSpan; }

            set
            {
                _R400RealSpan = value;
                if (R400OldRealSpan != _R400RealSpan) window.R400RealSpanTextBox.Foreground = Brushes.Red;
                else window.R400RealSpanTextBox.Foreground = Brushes.Black;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// This is loaded by R400ReadCommand, computed by R400CalcCommand and R400WriteCommand, and
        /// sent by the latter.
        /// </summary>
        private decimal _R400Alpha;
        public decimal R400Alpha
        {
            get { return _R400Alpha; }
            set
            {
                _R400Alpha = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        private decimal _R400Beta;
        public decimal R400Beta
        {
            get { return _R400Beta; }
            set
            {
                _R400Beta = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }


        /// <summary>
        /// This is the cold-junction byte of the channel selected on the R400 tab, addressed
        /// through R400_CalcTotalChannelIndex.
        /// </summary>
        public byte R400_Config_CJ
        {
            get
            {
                return Config.GetCJ_Config(R400_CalcTotalChannelIndex());

            }

            set
            {
                Config.SetCJ_Config(R400_CalcTotalChannelIndex(), value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }

        }

        public byte R400_Config_Wire_Config
        {
            get
            {
                return Config.GetWire_Config(R400_CalcTotalChannelIndex());

            }

            set
            {
                Config.SetWire_Config(R400_CalcTotalChannelIndex(), value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }

        }

        /// <summary>
        /// This uses the same formula as mV_CalcTotalChannelIndex. With R400_Grupo fixed at 1,
        /// channel 0 gives 8 and channel 7 gives 15. A negative channel gives 250.
        /// </summary>
        private byte R400_CalcTotalChannelIndex()
        {
            int ch = R400_Channel_Index;
            int grupo_ = R400_Grupo;
            if (ch >= 0 && grupo_ >= 0)
            {
                return (byte)(grupo_ * 8 + ch);
            }
            else
                return 250;
        }


        /// <summary>
        /// The getter always returns 1. The setter re-asserts group slot 1 = 1 and, only when the
        /// value differs from 1, rebuilds the lists and restores the saved sensor code.
        /// </summary>
        public int R400_Grupo
        {
            get
            {
                return 1; //R400 => 1
            }

            set
            {
                int oldg = R400_Grupo;
                AppGlobal.Config.SetGroupIndex(1, 1);
                byte sondatype = AppGlobal.Config.GetSensor(R400_CalcTotalChannelIndex());

                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
                if (oldg != value)
                {
                    Ajust_ListBox();
                    AppGlobal.Config.SetSensor(R400_CalcTotalChannelIndex(), sondatype);
                    RaisePropertyChangedEvent("R400_SensorType_Index");
                }
            }
        }


        /// <summary>
        /// The selected R400 channel is stored in AppGlobal.Config slot 1. The setter notifies the
        /// properties whose values depend on the channel.
        /// </summary>
        public int R400_Channel_Index
        {
            get
            {
                return AppGlobal.Config.GetChannelIndex(1);
            }

            set
            {
                AppGlobal.Config.SetChannelIndex(1, value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
                RaisePropertyChangedEvent("R400_Grupo");
                RaisePropertyChangedEvent("R400_SensorType_Index");
                RaisePropertyChangedEvent("R400_Electric");
                RaisePropertyChangedEvent("R400_Temperature");
            }
        }

        public ObservableCollection<string> R400_Channel_Items { get; set; }

        /// <summary>
        /// This maps the stored sensor code to the matching RTMSonda in R400_SensorType_Items and
        /// returns null when none matches. Setting null stores code 0.
        /// </summary>
        public RTMSonda R400_SensorType_Index
        {
            get
            {
                int key = AppGlobal.Config.GetSensor(R400_CalcTotalChannelIndex());
                return R400_SensorType_Items.FirstOrDefault(p => p.RTMCode == key);
            }

            set
            {
                if (value == null) AppGlobal.Config.SetSensor(R400_CalcTotalChannelIndex(), 0); 
                else AppGlobal.Config.SetSensor(R400_CalcTotalChannelIndex(), value.RTMCode);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        public bool R400_Electric
        {
            get
            {
                return true;
            }

            set
            {
                AppGlobal.Config.SetElectric_Config(R400_CalcTotalChannelIndex(), value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        public bool R400_Temperature
        {
            get
            {
                return false;
            }

            set
            {
                AppGlobal.Config.SetElectric_Config(R400_CalcTotalChannelIndex(), !value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// The getter always reports true. The setter ignores the incoming value and stores false,
        /// which is the stored value mV_IsR400 reads as true.
        /// </summary>
        public bool R400_IsR400
        {
            get
            {
                return true;
            }

            set
            {
                if (R400_CalcTotalChannelIndex() == -1) return;
                AppGlobal.Config.SetResistence_Config(R400_CalcTotalChannelIndex(), false);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }

        }

        /// <summary>
        /// This follows the same inversion and re-entry guard as mV_Is1mA, using R400_isRefresh_mA.
        /// </summary>
        public bool R400_Is1mA
        {
            get
            {
               if (R400_CalcTotalChannelIndex() == -1) return false;
               return !AppGlobal.Config.GetIntensity_Config(R400_CalcTotalChannelIndex());
            }

            set
            {
                if (R400_isRefresh_mA) return;
                R400_isRefresh_mA = true;
                if (R400_CalcTotalChannelIndex() == -1) {
                    R400_isRefresh_mA = false;
                    return;
                }
                AppGlobal.Config.SetIntensity_Config(R400_CalcTotalChannelIndex(), !value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
                R400_isRefresh_mA = false;

            }

        }

        /// <summary>
        /// This is shared with the other tabs through GeneralConfig.Units_Flags.
        /// </summary>
        public int R400_Units_Index
        {
            get { return AppGlobal.Config.GeneralConfig.Units_Flags; }

            set
            {
                AppGlobal.Config.GeneralConfig.Units_Flags = (byte)value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }


        public ObservableCollection<RTMSonda> R400_SensorType_Items { get; set; }

        /// <summary>
        /// Add1 starts Hidden and Add2 Visible. Ajust_ListBox sets the same pair when it runs for
        /// the R400 tab.
        /// </summary>
        private volatile Visibility _R400_Canvas_Add1_Visibility = Visibility.Hidden;
        private volatile Visibility _R400_Canvas_Add2_Visibility = Visibility.Visible;

        public Visibility R400_Canvas_Add1_Visibility
        {
            get { return _R400_Canvas_Add1_Visibility; }

            set
            {
                _R400_Canvas_Add1_Visibility = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        public Visibility R400_Canvas_Add2_Visibility
        {
            get { return _R400_Canvas_Add2_Visibility; }

            set
            {
                _R400_Canvas_Add2_Visibility = Visibility.Visible;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

#endregion

#region R4K
        /// <summary>
        /// This is the R4K tab's counterpart of mVReading. It is written by the read thread and
        /// parsed by the R4K Zero and Span commands.
        /// </summary>
        private string _R4KReading = "0.0";
        public string R4KReading
        {
            get { return _R4KReading; }
            set
            {
                _R4KReading = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        private string _R4KReadingUnit = "";
        public string R4KReadingUnit
        {
            get { return _R4KReadingUnit; }
            set
            {
                _R4KReadingUnit=value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// The same red/black rule as mVRealZero, compared against R4KOldRealZero.
        /// </summary>
        private decimal _R4KRealZero;
        public decimal R4KRealZero
        {
            get { return _R4KRealZero; }

            set
            {
                _R4KRealZero = value;
                if (R4KOldRealZero != _R4KRealZero) window.R4KZeroTextBox.Foreground = Brushes.Red;
                else window.R4KZeroTextBox.Foreground = Brushes.Black;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// The same red/black rule, compared against R4KOldRealSpan.
        /// </summary>
        private decimal _R4KRealSpan;
        public decimal R4KRealSpan
        {
            get { return _R4KRealSpan; }

            set
            {
                _R4KRealSpan = value;
                if (R4KOldRealSpan != _R4KRealSpan) window.R4KRealSpanTextBox.Foreground = Brushes.Red;
                else window.R4KRealSpanTextBox.Foreground = Brushes.Black;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// This is loaded by R4KReadCommand, computed by R4KCalcCommand and R4KWriteCommand, and
        /// sent by the latter.
        /// </summary>
        private decimal _R4KAlpha;
        public decimal R4KAlpha
        {
            get { return _R4KAlpha; }
            set
            {
                _R4KAlpha = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        private decimal _R4KBeta;
        public decimal R4KBeta
        {
            get { return _R4KBeta; }
            set
            {
                _R4KBeta = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }


        /// <summary>
        /// This is the cold-junction byte of the channel selected on the R4K tab.
        /// </summary>
        public byte R4K_Config_CJ
        {
            get
            {
                return Config.GetCJ_Config(R4K_CalcTotalChannelIndex());

            }

            set
            {
                Config.SetCJ_Config(R4K_CalcTotalChannelIndex(), value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }

        }

        public byte R4K_Config_Wire_Config
        {
            get
            {
                return Config.GetWire_Config(R4K_CalcTotalChannelIndex());

            }

            set
            {
                Config.SetWire_Config(R4K_CalcTotalChannelIndex(), value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }

        }

        /// <summary>
        /// This uses the same formula as the other two. R4K_Grupo returns 1, so channel 2 gives 1 *
        /// 8 + 2 = 10.
        /// </summary>
        private byte R4K_CalcTotalChannelIndex()
        {
            int ch = R4K_Channel_Index;
            int grupo_ = R4K_Grupo;
            if (ch >= 0 && grupo_ >= 0)
            {
                return (byte)(grupo_ * 8 + ch);
            }
            else
                return 250;
        }


        /// <summary>
        /// The getter always returns 1. The setter writes group 1 into slot 2 and rebuilds the
        /// lists only when the value differs from 1.
        /// </summary>
        public int R4K_Grupo
        {
            get
            {
                return 1; //R4K => 1
            }

            set
            {
                int oldg = R4K_Grupo;
                AppGlobal.Config.SetGroupIndex(2, 1);
                byte sondatype = AppGlobal.Config.GetSensor(R4K_CalcTotalChannelIndex());

                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
                if (oldg != value)
                {
                    Ajust_ListBox();
                    AppGlobal.Config.SetSensor(R4K_CalcTotalChannelIndex(), sondatype);
                    RaisePropertyChangedEvent("R4K_SensorType_Index");
                }
            }
        }


        /// <summary>
        /// The selected R4K channel is stored in AppGlobal.Config slot 2, and the setter notifies
        /// the properties that depend on it.
        /// </summary>
        public int R4K_Channel_Index
        {
            get
            {
                return AppGlobal.Config.GetChannelIndex(2);
            }

            set
            {
                AppGlobal.Config.SetChannelIndex(2, value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
                RaisePropertyChangedEvent("R4K_Grupo");
                RaisePropertyChangedEvent("R4K_SensorType_Index");
                RaisePropertyChangedEvent("R4K_Electric");
                RaisePropertyChangedEvent("R4K_Temperature");
            }
        }

        public ObservableCollection<string> R4K_Channel_Items { get; set; }

        /// <summary>
        /// This maps the stored sensor code to the matching item in R4K_SensorType_Items, or null.
        /// Setting null stores code 0.
        /// </summary>
        public RTMSonda R4K_SensorType_Index
        {
            get
            {
                int key = AppGlobal.Config.GetSensor(R4K_CalcTotalChannelIndex());
                return R4K_SensorType_Items.FirstOrDefault(p => p.RTMCode == key);
            }

            set
            {
                if (value == null) AppGlobal.Config.SetSensor(R4K_CalcTotalChannelIndex(), 0); 
                else AppGlobal.Config.SetSensor(R4K_CalcTotalChannelIndex(), value.RTMCode);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        public bool R4K_Electric
        {
            get
            {
                return true;
            }

            set
            {
                AppGlobal.Config.SetElectric_Config(R4K_CalcTotalChannelIndex(), value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        public bool R4K_Temperature
        {
            get
            {
                return false;
            }

            set
            {
                AppGlobal.Config.SetElectric_Config(R4K_CalcTotalChannelIndex(), !value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// The getter always reports false. The setter ignores the incoming value and stores true,
        /// which mV_IsR400 reads as false.
        /// </summary>
        public bool R4K_IsR400
        {
            get
            {
                return false;
            }

            set
            {
                if (R4K_CalcTotalChannelIndex() == -1) return;
                AppGlobal.Config.SetResistence_Config(R4K_CalcTotalChannelIndex(), true);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }

        }

        /// <summary>
        /// This follows the same inversion and re-entry guard as mV_Is1mA, using R4K_isRefresh_mA.
        /// </summary>
        public bool R4K_Is1mA
        {
            get
            {
               if (R4K_CalcTotalChannelIndex() == -1) return false;
               return !AppGlobal.Config.GetIntensity_Config(R4K_CalcTotalChannelIndex());
            }

            set
            {
                if (R4K_isRefresh_mA) return;
                R4K_isRefresh_mA = true;
                if (R4K_CalcTotalChannelIndex() == -1) {
                    R4K_isRefresh_mA = false;
                    return;
                }
                AppGlobal.Config.SetIntensity_Config(R4K_CalcTotalChannelIndex(), !value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
                R4K_isRefresh_mA = false;
            }

        }

        public int R4K_Units_Index
        {
            get { return AppGlobal.Config.GeneralConfig.Units_Flags; }

            set
            {
                AppGlobal.Config.GeneralConfig.Units_Flags = (byte)value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        public ObservableCollection<RTMSonda> R4K_SensorType_Items { get; set; }

        private volatile Visibility _R4K_Canvas_Add1_Visibility = Visibility.Hidden;
        private volatile Visibility _R4K_Canvas_Add2_Visibility = Visibility.Visible;

        public Visibility R4K_Canvas_Add1_Visibility
        {
            get { return _R4K_Canvas_Add1_Visibility; }

            set
            {
                _R4K_Canvas_Add1_Visibility = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        public Visibility R4K_Canvas_Add2_Visibility
        {
            get { return _R4K_Canvas_Add2_Visibility; }

            set
            {
                _R4K_Canvas_Add2_Visibility = Visibility.Visible;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }


#endregion


#region Thermocouple

        /// <summary>
        /// The constructor fills this with exactly eight blocks. Block i pairs with config channel
        /// i and with device adjustment address 48 + i * 4. A block's IsOn decides whether the read
        /// thread polls it and whether the CJ commands read or write its offset.
        /// </summary>
        public ObservableCollection<BlockCJ> BlockCJList { get; set; }

        private decimal _CJReal = 0;
        /// <summary>
        /// This is the reference value the CJ Calc and Write commands use: each enabled block's
        /// offset becomes CJReal minus its reading plus the offset already stored in the device.
        /// </summary>
        public decimal CJReal
        {
            get { return _CJReal; }

            set
            {
                _CJReal = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// On the CJ tab the selected channel number is used directly as the flat channel index,
        /// which matches group 0.
        /// </summary>
        public byte CJ_Config_CJ
        {
            get
            {
                return Config.GetCJ_Config((byte)CJ_Channel_Index);

            }

            set
            {
                Config.SetCJ_Config((byte)CJ_Channel_Index, value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }

        }

        /// <summary>
        /// The getter always returns 0, and the setter only raises the notification.
        /// </summary>
        public int CJ_Grupo
        {
            get
            {
                return 0;
            }

            set
            {
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }


        /// <summary>
        /// The selected CJ channel is stored in AppGlobal.Config under slot CJTabIndex. Changing it
        /// re-raises every CJ-tab property through Refresh_CJ.
        /// </summary>
        public int CJ_Channel_Index
        {
            get
            {
                return AppGlobal.Config.GetChannelIndex(CJTabIndex);
            }

            set
            {
                AppGlobal.Config.SetChannelIndex(CJTabIndex, value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
                RaisePropertyChangedEvent("CJ_Grupo");

                Refresh_CJ();
            }
        }

        /// <summary>
        /// When no channel is selected (-1) the getter returns null and the setter stores nothing,
        /// only notifying. The list it searches is filled once from TCList in the constructor and
        /// is not rebuilt by Ajust_ListBox.
        /// </summary>
        public RTMSonda CJ_SensorType_Index
        {
            get
            {
                if (CJ_Channel_Index == -1) return null;
                int key = AppGlobal.Config.GetSensor((byte)CJ_Channel_Index);
                return CJ_SensorType_Items.FirstOrDefault(p => p.RTMCode == key);
            }

            set
            {
                if (CJ_Channel_Index != -1)
                {
                    if (value == null) AppGlobal.Config.SetSensor((byte)CJ_Channel_Index, 0);
                    else AppGlobal.Config.SetSensor((byte)CJ_Channel_Index, value.RTMCode);
                }
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// These report the opposite of the other tabs: Electric is always false and Temperature
        /// always true. The setters still store the electric flag of the selected CJ channel.
        /// </summary>
        public bool CJ_Electric
        {
            get
            {
                return false;
            }

            set
            {
                AppGlobal.Config.SetElectric_Config((byte)CJ_Channel_Index, value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        public bool CJ_Temperature
        {
            get
            {
                return true;
            }

            set
            {
                AppGlobal.Config.SetElectric_Config((byte)CJ_Channel_Index, !value);
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }



        /// <summary>
        /// This is shared with the other tabs through GeneralConfig.Units_Flags. Entering the CJ
        /// tab forces it to 0, and leaving restores it.
        /// </summary>
        public int CJ_Units_Index
        {
            get { return AppGlobal.Config.GeneralConfig.Units_Flags; }

            set
            {
                AppGlobal.Config.GeneralConfig.Units_Flags = (byte)value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }


        public ObservableCollection<RTMSonda> CJ_SensorType_Items { get; set; }



#endregion




        /// <summary>
        /// -1 means nothing selected. ReadAllCommand sets 0 to 2 for the three fixed laboratory
        /// names it recognises and 3 for any other text. WriteAllCommand maps 0 to 2 back to those
        /// names and sends Laboratory for any other value.
        /// </summary>
        private int _LabIndex = -1;

        public int LabIndex
        {
            get { return _LabIndex; }

            set
            {
                _LabIndex = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        private string _Laboratory = "";

        /// <summary>
        /// This holds the free-text laboratory name. ReadAllCommand fills it from the device, and
        /// WriteAllCommand sends it when LabIndex is not 0, 1 or 2.
        /// </summary>
        public string Laboratory
        {
            get {return _Laboratory;}

            set
            {
                _Laboratory =  value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }


        private DateTime _AdjustmentDate;
        /// <summary>
        /// The constructor sets this to today. ReadAllCommand replaces it with the device's stored
        /// date, and WriteAllCommand sends whatever it holds.
        /// </summary>
        public DateTime AdjustmentDate
        {
            get {return _AdjustmentDate;}

            set
            {
                _AdjustmentDate=value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }


 
        /// <summary>
        /// The window is stored before any other step because setters and Dispatcher calls made
        /// later go through it. The collections must exist before the TabIndex assignments below,
        /// since Ajust_ListBox clears and fills them and the sensor getters run FirstOrDefault on
        /// them, which throws ArgumentNullException on a null source. The read thread is not
        /// started here. Setting ReadThreadIsOn starts it.
        /// </summary>
        public AdjustmentContext(AdjustmentWindow window)
        {

            this.window = window;
            AdjustmentDate = DateTime.Today;

            Create_ReadGlobalConfCommand();

            // These give each reading tab its group slot: 0 for mV, 1 for R400 and 2 for R4K.
            AppGlobal.Config.SetGroupIndex(0, 0); //mV
            AppGlobal.Config.SetGroupIndex(1, 1); //R400
            AppGlobal.Config.SetGroupIndex(2, 2); //R4K
 

            mV_Channel_Items = new ObservableCollection<string>();
            mV_SensorType_Items = new ObservableCollection<RTMSonda>();

            Create_mVZeroCommand();
            Create_mVSpanCommand();
            Create_mVCalcCommand();
            Create_mVReadCommand();
            Create_mVWriteCommand();

            R400_Channel_Items = new ObservableCollection<string>();
            R400_SensorType_Items = new ObservableCollection<RTMSonda>();
            Create_R400ZeroCommand();
            Create_R400SpanCommand();
            Create_R400CalcCommand();
            Create_R400ReadCommand();
            Create_R400WriteCommand();

            R4K_Channel_Items = new ObservableCollection<string>();
            R4K_SensorType_Items = new ObservableCollection<RTMSonda>();
            Create_R4KZeroCommand();
            Create_R4KSpanCommand();
            Create_R4KCalcCommand();
            Create_R4KReadCommand();
            Create_R4KWriteCommand();

            // Eight blocks numbered 1 to 8 in NumTC, all off, with a zero offset shown in black
            // and no CJ text.
            BlockCJList = new ObservableCollection<BlockCJ>();
            for (int i = 0; i < 8; i++)
            {
                BlockCJ b=new BlockCJ();
                b.IsOn=false;
                b.NumTC=i+1;
                b.CJ="";
                b.Offset=0;
                b.OffsetColor=Brushes.Black;
                BlockCJList.Add(b);
            }
            // This is the only place the CJ sensor list is filled. It is taken from the
            // thermocouple list, the same source as the mV tab.
            CJ_SensorType_Items = new ObservableCollection<RTMSonda>();
            foreach (RTMSonda item in AppGlobal.Sondas.TCList)
            {
                CJ_SensorType_Items.Add(item);
            }
            Create_CalcCJCommand();
            Create_ResetCJCommand();
            Create_ReadCJCommand();
            Create_WriteCJCommand();

            Create_ReadAllCommand();
            Create_WriteAllCommand();

            // The tab switches below run Ajust_ListBox, which writes sensor codes back through
            // SetSensor. If flat slot 0 holds a code that is not in the thermocouple list,
            // mV_SensorType_Index returns null, oldsondatype becomes 0, and 0 is written into slot
            // 0. The saved code is written back afterwards.
            byte oldMainSondatype = AppGlobal.Config.Channels[0].Sensor;
            
            // Ajust_ListBox branches on AppGlobal.Config.TabIndex, so each assignment selects
            // which tab's lists it fills. Ending on 0 leaves the mV tab current. Each TabIndex
            // assignment already calls Refresh, which calls Ajust_ListBox, so every tab's lists
            // are filled twice here.
            TabIndex = 2;
            Ajust_ListBox();
            
            TabIndex = 1;
            Ajust_ListBox();

            TabIndex = 0;
            Ajust_ListBox();

            //restore default sondatype (main window)
            AppGlobal.Config.SetSensor(0, oldMainSondatype);


            // A DispatcherTimer ticks on the dispatcher of the thread that created it, here the UI
            // thread, and its handler only raises the pending-read flag. It starts ticking now
            // even though no read thread is running yet, and the flag simply stays set until one
            // runs.
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, TemperatureRefreshIntervalSec);
            dispatcherTimer.Start();
        }


        /// <summary>
        /// This is the body of the background read thread. It creates the serial link and the
        /// protocol object in AppGlobal, so other code that uses AppGlobal.protocol talks through
        /// this thread's connection. It then loops while ReadThreadIsOn, handling the temperature,
        /// the queued action and tab polling in that order. Any exit, whether the flag is cleared
        /// or an exception is thrown, runs the finally block, which closes the port and the window.
        /// </summary>
        public void DoReadThread()
        {
            AppGlobal.sc = new SerialCommunication();
            try
            {
                // The port settings are applied before open, and the protocol object is created
                // only after the port is open. If either step throws, the loop never starts and
                // the finally block still closes the window.
                AppGlobal.ReadAppSerialPortSetup(AppGlobal.sc);
                AppGlobal.sc.open();
                AppGlobal.protocol = new CalnoFenProtocol(AppGlobal.sc, AppGlobal.Timeout, AppGlobal.ReintentosPorTimeout);

                // The flag is checked again before each step inside the loop, so clearing it ends
                // the pass after the current device call rather than after the whole pass.
                while (ReadThreadIsOn)
                {
                    if (ReadThreadIsOn && IsPendingTemperatureRead)
                    {
                        string dataTemp;
                        // Only a successful read updates the window. On an error the old
                        // temperature text stays as it is.
                        int errorTemp = AppGlobal.protocol.ReadTemperature(out dataTemp);
                        if (errorTemp == CalnoFenErrorCodes.RTMERR_NONE)
                        {
                            TemperatureColorIndex++;
                            if (TemperatureColorIndex >= NumReadingColors) TemperatureColorIndex = 0;
                            // This strips a leading "Internal Temperature" label and replaces '?'
                            // with '°'. For example, "Internal Temperature 25.3?C" becomes
                            // "25.3°C". A response without the prefix keeps its text apart from
                            // that replacement.
                            string inttemp = "Internal Temperature";
                            if (dataTemp!=null && dataTemp.StartsWith(inttemp)) dataTemp = dataTemp.Substring(inttemp.Length).Trim();
                            dataTemp = dataTemp.Replace('?', '°');
                            // All three temperature boxes get the same colour from
                            // TemperatureColorIndex, which alternates on each successful read.
                            if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                            {
                                window.textBox2.Foreground = ReadColors[TemperatureColorIndex];
                                window.R400TempTextBox.Foreground = ReadColors[TemperatureColorIndex];
                                window.R4KTempTextBox.Foreground = ReadColors[TemperatureColorIndex];
                                InternalTemperature = dataTemp;
                            }));
                        }
                        // The flag is cleared even after a failed read, so the next attempt waits
                        // for the next timer tick.
                        IsPendingTemperatureRead = false;
                    }
  
                    if (ReadThreadIsOn && ThreadAction != null)
                    {
                        // The queued action runs synchronously on this thread, and no polling
                        // happens while it runs. Each action is responsible for setting
                        // ThreadAction back to null. An action that fails to do so would run again
                        // on every pass.
                        ThreadAction();
                    }

                    // TabIndex is read once per pass, so the whole pass uses one consistent tab
                    // even if the user switches tabs meanwhile.
                    int tabind = TabIndex;
                    int g;
                    int c;

                    // This branch covers tabs 0 to 2, the mV, R400 and R4K channel readings.
                    if (ReadThreadIsOn && tabind >= 0 && tabind <= 2 )
                    {
                        g = -1;
                        c = -1;
                        switch (tabind)
                        {
                            case 0:
                                g = mV_Grupo;
                                c = mV_Channel_Index;
                                break;
                            case 1:
                                g = R400_Grupo;
                                c = R400_Channel_Index;
                                break;
                            case 2:
                                g = R4K_Grupo;
                                c = R4K_Channel_Index;
                                break;
                        }

                        if (ReadThreadIsOn && AppGlobal.Config != null)
                        {
                            // The whole general configuration is sent before every reading, so
                            // edits made through the Config_ and Units properties reach the device
                            // at the next pass.
                            AppGlobal.protocol.WriteGeneralConf(AppGlobal.Config.GeneralConfig);
                            OldCJManual=Config.GeneralConfig.CJManual;
                            if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                            {
                            }));

                        }
 
                        if (ReadThreadIsOn)
                        {
                            int pointer=-1;
                            // The flat channel is group * 8 + channel. Group 2 only accepts
                            // channels 0 and 1. For example, g = 1 and c = 3 gives 11. Any other
                            // combination leaves -1, and the pass just sleeps 100 ms.
                            if (g==0 && c>=0) pointer = 0 * 8 + c;
                            else if (g == 1 && c >= 0) pointer = 1 * 8 + c;
                            else if (g == 2 && c >= 0 && c<2) pointer = 2 * 8 + c;

                            if (pointer !=-1)
                            {
                                RTMChannelConfig cfg = AppGlobal.Config.Channels[pointer];
                                // The request flags are derived from a local copy of the channel's
                                // Config byte. The stored configuration itself is not changed.
                                byte conf = cfg.Config;
                                if (tabind == 0)
                                {
                                    // The mV tab sets bit 4. For example, 0x03 becomes 0x13.
                                    conf = (byte)(cfg.Config | (1 << 4));
                                }
                                else if (tabind == 1)
                                {
                                    // & binds tighter than |, so bits 6 and 7 are cleared first
                                    // and then bits 0, 1 and 4 are set. For example, 0xC0 becomes
                                    // 0x13.
                                    conf = (byte)(cfg.Config & ~(1 << 6) & ~(1 << 7) | 3 | (1 << 4));
                                }
                                else if (tabind == 2)
                                {
                                    // The R4K tab sets bits 7, 4, 1 and 0 on top of the stored
                                    // byte. For example, 0x00 becomes 0x93.
                                    conf = (byte)(cfg.Config | 1<<7 | 1<<4 | 1<<1 | 1<<0); //(sempre mesmes Flags)

                                }

                                decimal lecturai;
                                string resp;
                                int respons;
                                // This is integer division, so a CalcMaxTiempo1Lectura result of
                                // 2550 gives 25. This branch passes the value negated, while the
                                // CJ branch passes its own value unchanged.
                                int Timeout1Lectura = AppGlobal.CalcMaxTiempo1Lectura() / 100;
                                respons = AppGlobal.protocol.ReadChanel(cfg.Canal, cfg.Sensor, conf, out lecturai, out resp,-Timeout1Lectura);
                                if (respons == CalnoFenErrorCodes.RTMERR_NONE && resp != null)
                                {
                                    AppGlobal.Config.GeneralConfig.ActualizarFlags();

                                    // The response text is split on spaces with empty entries
                                    // dropped. At least three tokens are required because token 2
                                    // is the unit. Shorter responses leave the display unchanged.
                                    string[] resppart = resp.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
                                    if (resppart != null && resppart.Length > 2)
                                    {
                                        ReadingColorIndex++;
                                        if (ReadingColorIndex >= NumReadingColors) ReadingColorIndex = 0;
                                        if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                                        {

                                            // tabind was captured on this thread before the
                                            // Invoke, so the reading lands on the tab it was
                                            // requested for even if the UI has switched since.
                                            switch (tabind)
                                            {
                                                case 0:
                                                    window.mVReading.Foreground = ReadColors[ReadingColorIndex];
                                                    // The response is padded with 14 spaces so that
                                                    // Substring(6, 8) can never run past the end. For
                                                    // example, a 3-character response pads to 17
                                                    // characters, all of positions 6 to 13 are spaces,
                                                    // and Trim yields "". A longer response yields the
                                                    // trimmed characters 6 to 13.
                                                    mVReading = (resp + "              ").Substring(6, 8).Trim();
                                                    mVReadingUnit = (resppart[2] ?? "").Replace('?', '°');
                                                    break;
                                                case 1:
                                                    window.R400Reading.Foreground = ReadColors[ReadingColorIndex];
                                                    R400Reading = (resp + "              ").Substring(6, 8).Trim();
                                                    R400ReadingUnit = (resppart[2] ?? "").Replace('?', '°');
                                                    break;
                                                case 2:
                                                    window.R4KReading.Foreground = ReadColors[ReadingColorIndex];
                                                    R4KReadingUnit = (resppart[2] ?? "").Replace('?', '°');
                                                    R4KReading = (resp + "              ").Substring(6, 8).Trim();
                                                    break;
                                            }

                                        }));
                                    }
                                }
                            }
                            else System.Threading.Thread.Sleep(100);
                        }
                    }
                    else if (ReadThreadIsOn && tabind == CJTabIndex)
                    {
                        // This is the cold-junction branch. A clone of GeneralConfig is sent,
                        // which includes the settings the TabIndex setter forced when the tab was
                        // entered.
                        RTMGeneralConfig cgc= AppGlobal.Config.GeneralConfig.Clone();

                        AppGlobal.protocol.WriteGeneralConf(cgc);

                        // The colour is advanced once per pass, so every block read in the same
                        // pass shows the same colour.
                        ReadingColorIndex++;
                        if (ReadingColorIndex >= NumReadingColors) ReadingColorIndex = 0;

                        // This counts the enabled blocks. With none enabled, the pass ends with a
                        // 100 ms sleep instead of looping again at once with no device traffic.
                        int nblocks = 0;
                        for (int i = 0; i < 8 && ReadThreadIsOn; i++)
                        {
                            if (BlockCJList[i].IsOn && ReadThreadIsOn)
                            {
                                decimal lectura1;
                                nblocks++;
                                RTMChannelConfig cfg = AppGlobal.Config.Channels[i];
                                // Bit 4 is cleared for cold-junction reads, the bit the mV tab
                                // sets. For example, 0x13 becomes 0x03.
                                byte conf = (byte)(cfg.Config & ~(1 << 4));
                                int Timeout1Lectura = AppGlobal.CalcTiempo1Lectura()/100;
                                string resp;
                                // In a do-while, continue jumps to the while condition, so a reply
                                // naming another channel repeats the request for this block while
                                // the thread runs. Any other outcome, including an error or a
                                // short reply, reaches break and moves on to the next block.
                                do
                                {
                                    int respons = AppGlobal.protocol.ReadChanel(cfg.Canal, cfg.Sensor, conf, out lectura1, out resp, Timeout1Lectura);
                                    if (respons == CalnoFenErrorCodes.RTMERR_NONE)
                                    {
                                        string[] resppart = resp.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                        if (resppart != null && resppart.Length > 2)
                                        {
                                            // The expected first token is "CH0" followed by the
                                            // block number, for example "CH01" for block 0 and
                                            // "CH08" for block 7.
                                            if (resppart[0] != "CH0" + (i+1)) continue;

                                            // Dispatcher.Invoke blocks until the UI thread has run
                                            // the delegate, so the captured loop variable i still
                                            // holds this block's index.
                                            if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                                            {
                                                BlockCJList[i].Reading = lectura1;
                                                BlockCJList[i].ReadingColor = ReadColors[ReadingColorIndex];
                                                BlockCJList[i].Unit = (resppart[2] ?? "").Replace('?', '°');
                                                BlockCJList[i].CJ = resppart[4];
                                            }));
                                        }
                                    }
                                    break;
                                } while (ReadThreadIsOn);
                            }
                        }
                        if (nblocks==0) System.Threading.Thread.Sleep(100);
                    }
                    else if (tabind == 4)
                    {
                        // Tab 4 has no device work, so the loop only sleeps there.
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }
            finally
            {
                // The shared serial object is closed and cleared so other code does not reuse a
                // closed port.
                if (AppGlobal.sc != null)
                {
                    AppGlobal.sc.close();
                    AppGlobal.sc=null;
                }
                window.Dispatcher.Invoke(new Action(() =>
                {
                    // Closing the window is the last step of every exit from the read thread,
                    // including a normal stop through ReadThreadIsOn = false.
                    window.Close();
                }));
            }

        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
                // This only raises the flag. The read thread makes the request and clears the
                // flag.
                IsPendingTemperatureRead = true;
        }



        /// <summary>
        /// This rebuilds the channel and sensor lists of the tab stored in
        /// AppGlobal.Config.TabIndex. For any tab other than 0, 1 or 2 it does nothing. For each
        /// handled tab, the selected channel and sensor code are saved before the lists are cleared
        /// and written back afterwards, so the rebuild keeps the user's choice as long as the code
        /// still exists in the new list.
        /// </summary>
        private void Ajust_ListBox()
        {

            //adapta a Principal
            //  - Channel_Items y SensorType_Items
            int tabIndex = AppGlobal.Config.TabIndex;

            int indexG;

            if (tabIndex == 0)  //mV
            {
                indexG = 0; //mV => 0
                AppGlobal.Config.SetGroupIndex(0, 0); 
                // Both values are captured before the collections are cleared.
                int oldc = mV_Channel_Index;
                byte oldsondatype = 0;
                // If the stored code has no matching item, the getter returns null and 0 is kept
                // here, so 0 is what gets written back below.
                if (mV_SensorType_Index!=null) oldsondatype=mV_SensorType_Index.RTMCode; 
                mV_Channel_Items.Clear();
                mV_Channel_Items.Add("Channel 1");
                mV_Channel_Items.Add("Channel 2");
                mV_Channel_Items.Add("Channel 3");
                mV_Channel_Items.Add("Channel 4");
                mV_Channel_Items.Add("Channel 5");
                mV_Channel_Items.Add("Channel 6");
                mV_Channel_Items.Add("Channel 7");
                mV_Channel_Items.Add("Channel 8");
                // Re-assigning the saved channel also raises notifications for the group, sensor
                // and electric/temperature properties.
                mV_Channel_Index = oldc;

                mV_SensorType_Items.Clear();
                foreach (RTMSonda item in AppGlobal.Sondas.TCList)
                {
                    mV_SensorType_Items.Add(item);
                }

                // The saved sensor code is written back after the refill, into the flat slot of
                // the restored channel.
                AppGlobal.Config.SetSensor(mV_CalcTotalChannelIndex(), oldsondatype);

               mV_Canvas_Add1_Visibility= Visibility.Visible;
               mV_Canvas_Add2_Visibility= Visibility.Hidden;

                RaisePropertyChangedEvent("mV_Grupo");
                RaisePropertyChangedEvent("mV_Channel_Index");
                RaisePropertyChangedEvent("mV_SensorType_Index");
                RaisePropertyChangedEvent("mV_IsR400");
                RaisePropertyChangedEvent("mV_Is1mA");
            }
            else if (tabIndex == 1)  //R400
            {
                indexG = 1; //R400 => 1

                int oldc = R400_Channel_Index;
                byte oldsondatype = 0;
                if (R400_SensorType_Index!=null) oldsondatype=R400_SensorType_Index.RTMCode; 
                R400_Channel_Items.Clear();
                R400_Channel_Items.Add("Channel 1");
                R400_Channel_Items.Add("Channel 2");
                R400_Channel_Items.Add("Channel 3");
                R400_Channel_Items.Add("Channel 4");
                R400_Channel_Items.Add("Channel 5");
                R400_Channel_Items.Add("Channel 6");
                R400_Channel_Items.Add("Channel 7");
                R400_Channel_Items.Add("Channel 8");
                R400_Channel_Index = oldc;

                R400_SensorType_Items.Clear();
                // With indexG set to 1 in this branch, the condition excludes every resistance
                // item whose RTMCode is 205.
                foreach (RTMSonda item in AppGlobal.Sondas.RList)
                {
                    if (item.RTMCode != 205 || indexG == 2) //Only al grup 2=(R4K) nitrurants pot usar RTM205 => K
                    {
                        R400_SensorType_Items.Add(item);
                    }
                }

                AppGlobal.Config.SetSensor(R400_CalcTotalChannelIndex(), oldsondatype);

                R400_Canvas_Add1_Visibility = Visibility.Hidden;
                R400_Canvas_Add2_Visibility = Visibility.Visible;

                RaisePropertyChangedEvent("R400_Grupo");
                RaisePropertyChangedEvent("R400_Channel_Index");
                RaisePropertyChangedEvent("R400_SensorType_Index");
                RaisePropertyChangedEvent("R400_IsR400");
                RaisePropertyChangedEvent("R400_Is1mA");
            }
            else if (tabIndex == 2)  //R4000
            {
                // indexG is 1 here as well, so the filter below also leaves out code 205 for this
                // tab.
                indexG = 1; //R4000 => 1

                int oldc = R4K_Channel_Index;
                byte oldsondatype = 0;
                if (R4K_SensorType_Index!=null) oldsondatype=R4K_SensorType_Index.RTMCode; 
                R4K_Channel_Items.Clear();
                R4K_Channel_Items.Add("Channel 1");
                R4K_Channel_Items.Add("Channel 2");
                R4K_Channel_Items.Add("Channel 3");
                R4K_Channel_Items.Add("Channel 4");
                R4K_Channel_Items.Add("Channel 5");
                R4K_Channel_Items.Add("Channel 6");
                R4K_Channel_Items.Add("Channel 7");
                R4K_Channel_Items.Add("Channel 8");
                R4K_Channel_Index = oldc;

                R4K_SensorType_Items.Clear();
                foreach (RTMSonda item in AppGlobal.Sondas.RList)
                {
                    if (item.RTMCode != 205 || indexG == 2) //Only al grup 2=(R4K) nitrurants pot usar RTM205 => K
                    {
                        R4K_SensorType_Items.Add(item);
                    }
                }

                AppGlobal.Config.SetSensor(R4K_CalcTotalChannelIndex(), oldsondatype);

                R4K_Canvas_Add1_Visibility = Visibility.Hidden;
                R4K_Canvas_Add2_Visibility = Visibility.Visible;

                RaisePropertyChangedEvent("R4K_Grupo");
                RaisePropertyChangedEvent("R4K_Channel_Index");
                RaisePropertyChangedEvent("R4K_SensorType_Index");
                RaisePropertyChangedEvent("R4K_IsR400");
                RaisePropertyChangedEvent("R4K_Is1mA");

            }

        }


        /// <summary>
        /// This dispatches on the stored tab. Values outside 0 to 3 raise nothing.
        /// </summary>
        private void Refresh()
        {
            switch (TabIndex)
            {
                case 0: //mV
                    Refresh_mV();
                    break;
                case 1: //R400
                    Refresh_R400();
                    break;
                case 2: //R4K
                    Refresh_R4K();
                    break;
                case CJTabIndex:
                    Refresh_CJ();
                    break;
            }
        }

        /// <summary>
        /// This raises every mV-tab property so the bindings re-read them from AppGlobal.Config,
        /// then rebuilds the mV lists.
        /// </summary>
        private void Refresh_mV()
        {
            RaisePropertyChangedEvent("mV_Grupo");
            RaisePropertyChangedEvent("mV_SensorType_Index");
            RaisePropertyChangedEvent("mV_Config_CJ");
            RaisePropertyChangedEvent("mV_Config_Wire_Config");
            RaisePropertyChangedEvent("mv_Electric");
            RaisePropertyChangedEvent("mv_Temperature");
            RaisePropertyChangedEvent("mV_Units_Index");
            RaisePropertyChangedEvent("mV_Canvas_Add1_Visibility");
            RaisePropertyChangedEvent("mV_Canvas_Add2_Visibility");

            RaisePropertyChangedEvent("Config_Decimals");
            RaisePropertyChangedEvent("Config_Filter_Flags");
            RaisePropertyChangedEvent("Config_Isolated_TC_Flag");

            Ajust_ListBox();
        }

        private void Refresh_R400()
        {
            RaisePropertyChangedEvent("R400_Grupo");
            RaisePropertyChangedEvent("R400_SensorType_Index");
            RaisePropertyChangedEvent("R400_Config_CJ");
            RaisePropertyChangedEvent("R400_Config_Wire_Config");
            RaisePropertyChangedEvent("R400_Electric");
            RaisePropertyChangedEvent("R400_Temperature");
            RaisePropertyChangedEvent("R400_Units_Index");
            RaisePropertyChangedEvent("R400_Canvas_Add1_Visibility");
            RaisePropertyChangedEvent("R400_Canvas_Add2_Visibility");

            RaisePropertyChangedEvent("Config_Decimals");
            RaisePropertyChangedEvent("Config_Filter_Flags");
            RaisePropertyChangedEvent("Config_Isolated_TC_Flag");

            Ajust_ListBox();

        }

        private void Refresh_R4K()
        {
            RaisePropertyChangedEvent("R4K_Grupo");
            RaisePropertyChangedEvent("R4K_SensorType_Index");
            RaisePropertyChangedEvent("R4K_Config_CJ");
            RaisePropertyChangedEvent("R4K_Config_Wire_Config");
            RaisePropertyChangedEvent("R4K_Electric");
            RaisePropertyChangedEvent("R4K_Temperature");
            RaisePropertyChangedEvent("R4K_Units_Index");
            RaisePropertyChangedEvent("R4K_Canvas_Add1_Visibility");
            RaisePropertyChangedEvent("R4K_Canvas_Add2_Visibility");

            RaisePropertyChangedEvent("Config_Decimals");
            RaisePropertyChangedEvent("Config_Filter_Flags");
            RaisePropertyChangedEvent("Config_Isolated_TC_Flag");

           Ajust_ListBox();
        }

        /// <summary>
        /// Unlike the other refreshes, this does not call Ajust_ListBox, because the CJ sensor list
        /// is filled only once in the constructor.
        /// </summary>
        private void Refresh_CJ()
        {
            RaisePropertyChangedEvent("CJ_SensorType_Index");
            RaisePropertyChangedEvent("CJ_Config_CJ");
            RaisePropertyChangedEvent("CJ_Electric");
            RaisePropertyChangedEvent("CJ_Temperature");
            RaisePropertyChangedEvent("CJ_Units_Index");

            RaisePropertyChangedEvent("Config_Decimals");
            RaisePropertyChangedEvent("Config_Filter_Flags");
            RaisePropertyChangedEvent("Config_Isolated_TC_Flag");

        }


        /// <summary>
        /// Each command follows the same pattern: a Create_ method builds a DelegateCommand from an
        /// Execute_ and a CanExecute_ method, and the CanExecute_ methods here always return true,
        /// so the buttons are never disabled.
        /// </summary>
        public ICommand ReadGlobalConfCommand { get; internal set; }
        void Create_ReadGlobalConfCommand()
        {
            ReadGlobalConfCommand = new DelegateCommand(Execute_ReadGlobalConfCommand, CanExecute_ReadGlobalConfCommand);

        }
        bool CanExecute_ReadGlobalConfCommand(object parameter)
        {
            return true;
        }

        void Execute_ReadGlobalConfCommand(object parameter)
        {
            // The device request runs later on the read thread. Only the error text is cleared
            // now.
            MsgError="";
            ThreadAction = new Action(() =>
            {
              RTMGeneralConfig gc;
              // This reads the device's general configuration. On success the UI thread replaces
              // GeneralConfig and re-raises the current tab's properties. On failure the message
              // is set through MsgError, which marshals itself.
              int error=AppGlobal.protocol.ReadGeneralConf(out gc);
              if (error == CalnoFenErrorCodes.RTMERR_NONE)
              {
                  if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                  {
                     AppGlobal.Config.GeneralConfig=gc; //copia por referencia
                     OldCJManual=AppGlobal.Config.GeneralConfig.CJManual;
                     Refresh();
                  }));
              }
              else
              {
                  MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
              }
              ThreadAction = null;
            });
        }


        public ICommand mVZeroCommand { get; internal set; }

        void Create_mVZeroCommand()
        {
            mVZeroCommand = new DelegateCommand(Execute_mVZeroCommand, CanExecute_mVZeroCommand);

        }
        bool CanExecute_mVZeroCommand(object parameter)
        {
            return true;
        }

        void Execute_mVZeroCommand(object parameter)
        {
            // Decimal.Parse throws FormatException if the displayed reading is not a plain
            // invariant-culture number. The reading and the typed real zero are captured together
            // as one calibration point.
            mVzeroV = Decimal.Parse(mVReading, System.Globalization.CultureInfo.InvariantCulture);
            mVzeroR = mVRealZero;

            // This stores the compare value first and then assigns the property to itself. That
            // re-runs the setter, which now finds equal values and paints the zero text box black.
            // Later edits turn it red again until the next capture.
            mVOldRealZero = mVRealZero;

            mVRealZero = mVOldRealZero;
        }


        public ICommand mVSpanCommand { get; internal set; }
        void Create_mVSpanCommand()
        {
            mVSpanCommand = new DelegateCommand(Execute_mVSpanCommand, CanExecute_mVSpanCommand);

        }
        bool CanExecute_mVSpanCommand(object parameter)
        {
            return true;
        }

        void Execute_mVSpanCommand(object parameter)
        {
            // This works like the Zero command but captures the span point: the current reading
            // and the typed real span.
            mVspanV = Decimal.Parse(mVReading, System.Globalization.CultureInfo.InvariantCulture);
            mVspanR = mVRealSpan;

            // As in the Zero command, the self-assignment repaints the span text box black.
            mVOldRealSpan = mVRealSpan;

            mVRealSpan = mVOldRealSpan;
        }

        public ICommand mVCalcCommand { get; internal set; }
        void Create_mVCalcCommand()
        {
            mVCalcCommand = new DelegateCommand(Execute_mVCalcCommand, CanExecute_mVCalcCommand);

        }
        bool CanExecute_mVCalcCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// This computes alpha and beta on the read thread without writing them. It reads the
        /// device's current adjustment m and b, maps both captured readings back through it, and
        /// fits the two real values. Any exception, including the DivideByZeroException the next
        /// comment describes, ends up in MsgError. ThreadAction is cleared afterwards in every
        /// case.
        /// </summary>
        void Execute_mVCalcCommand(object parameter)
        {
            try
            {
                MsgError="";
                ThreadAction = new Action(() =>
                {
                    try
                    {
                        decimal m = 1;
                        decimal b = 0;

                        float alpha2;
                        float beta2;
                        int error = AppGlobal.protocol.ReadAjuste_mV(out alpha2, out beta2);
                        if (error == CalnoFenErrorCodes.RTMERR_NONE)
                        {
                            // The float coefficients are converted to decimal and rounded to 6
                            // places before use.
                            m = Decimal.Round((decimal)alpha2, 6);
                            b = Decimal.Round((decimal)beta2, 6);
                        }
                        else
                        {
                            MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
                        }

                        if (error == CalnoFenErrorCodes.RTMERR_NONE)
                        {

                            // Example: with m = 1, b = 0, zeroV = 0.02, spanV = 50.02, zeroR = 0
                            // and spanR = 50, A0I1 = 0.02, A1I1 = 50.02 and alpha = 50 / 50 = 1.
                            decimal A0I1 = (mVzeroV - b) / m;
                            decimal A1I1 = (mVspanV - b) / m;
                            // The zero and span readings must differ and m must be non-zero.
                            // Otherwise this decimal division throws DivideByZeroException, which
                            // the catch below turns into MsgError.
                            decimal mVAlfa = (mVspanR - mVzeroR) / (A1I1 - A0I1);

                            // Continuing that example, beta = 1 * (0 - 0.02) = -0.02.
                            decimal mVBetaCalc = mVAlfa * (mVzeroR - A0I1);

                            // The results are shown on the UI thread rounded to 6 places. The
                            // device is not changed by this command.
                            if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                            {
                                mVAlpha = Decimal.Round(mVAlfa, 6);
                                mVBeta = Decimal.Round(mVBetaCalc, 6);
                            }));
                        }
                    }
                    catch (Exception err)
                    {
                        MsgError = err.Message;
                    }
                        ThreadAction = null;

                });
            }
            catch (Exception err)
            {
                MsgError = err.Message;
            }
        }

        public ICommand mVReadCommand { get; internal set; }
        void Create_mVReadCommand()
        {
            mVReadCommand = new DelegateCommand(Execute_mVReadCommand, CanExecute_mVReadCommand);

        }
        bool CanExecute_mVReadCommand(object parameter)
        {
            return true;
        }

        void Execute_mVReadCommand(object parameter)
        {
            MsgError="";
            ThreadAction = new Action(() =>
            {
                float alpha2;
                float beta2;
                // This reads the adjustment currently stored in the device and shows it.
                int error = AppGlobal.protocol.ReadAjuste_mV(out alpha2, out beta2);

                if (error == CalnoFenErrorCodes.RTMERR_NONE)
                {
                    if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                    {
                        decimal t;
                        // Each coefficient is rounded to 6 places and stored both as the compare
                        // value and as the displayed value.
                        mVOldAlpha = t=Decimal.Round((decimal)alpha2, 6);  
                        mVAlpha = t;
                        mVOldBeta = t=Decimal.Round((decimal)beta2, 6);
                        mVBeta = t;
                    }));
                }
                else
                {
                    MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
                }
                ThreadAction = null;
            });
        }
  
        public ICommand mVWriteCommand { get; internal set; }
        void Create_mVWriteCommand()
        {
            mVWriteCommand = new DelegateCommand(Execute_mVWriteCommand, CanExecute_mVWriteCommand);

        }
        bool CanExecute_mVWriteCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// This is the same computation as the Calc command, followed by a range check and a write.
        /// It needs a successful ReadAjuste_mV, because both captured points are mapped back
        /// through the device's current coefficients. An exception thrown by a range check skips
        /// the write, and the inner catch reports its message.
        /// </summary>
        void Execute_mVWriteCommand(object parameter)
        {
            try
            {
                MsgError="";
                ThreadAction = new Action(() =>
                {
                    try
                    {
                        decimal m = 1;
                        decimal b = 0;
                        float alpha2;
                        float beta2;
                        int error = AppGlobal.protocol.ReadAjuste_mV(out alpha2, out beta2);
                        if (error == CalnoFenErrorCodes.RTMERR_NONE)
                        {
                            m = Decimal.Round((decimal)alpha2, 6);
                            b = Decimal.Round((decimal)beta2, 6);
                        }
                        else
                        {
                            MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
                        }

                        if (error == CalnoFenErrorCodes.RTMERR_NONE)
                        {

                            decimal A0I1 = (mVzeroV - b) / m;
                            decimal A1I1 = (mVspanV - b) / m;
                            decimal mVAlfa = (mVspanR - mVzeroR) / (A1I1 - A0I1);

                            decimal mVBetaCalc = mVAlfa * (mVzeroR - A0I1);

                            // Accepted ranges are alpha from 0.95 to 1.05 and beta from -0.05 to
                            // 0.05, limits included. The earlier example with alpha 1 and beta
                            // -0.02 passes. Had zeroV been 0.10 with spanV 50.10, beta would be
                            // -0.10 and the write would be refused.
                            if (mVAlfa < (decimal)0.95)
                            {
                                throw new Exception("Alpha value lower than 0.95");
                            }

                            if (mVAlfa > (decimal)1.05)
                            {
                                throw new Exception("Alpha value greater than 1.05");
                            }

                            if (mVBetaCalc < -(decimal)0.05)
                            {
                                throw new Exception("Beta value lower than -0.05");
                            }

                            if (mVBetaCalc > (decimal)0.05)
                            {
                                throw new Exception("Beta value greater than 0.05");
                            }


                            if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                            {
                                mVAlpha = Decimal.Round(mVAlfa, 6);
                                mVBeta = Decimal.Round(mVBetaCalc, 6);
                            }));

                            // Invoke is synchronous, so these read back the values just rounded on
                            // the UI thread. Those rounded values, cast to float, are what gets
                            // written.
                            alpha2 = (float)mVAlpha;
                            beta2 = (float)mVBeta;
                            error = AppGlobal.protocol.WriteAjuste_mV(alpha2, beta2);
                            if (error != CalnoFenErrorCodes.RTMERR_NONE)
                            {
                                MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
                            }
                            else
                            {
                                if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                                {
                                    // After a successful write, the device values become the new
                                    // compare values, and the self-assignments re-raise
                                    // notifications.
                                    mVOldAlpha = mVAlpha;
                                    mVAlpha = mVOldAlpha;
                                    mVOldBeta = mVBeta;
                                    mVBeta = mVOldBeta;
                                }));
                            }
                            ThreadAction = null;

                            // This log entry is made once the write has been attempted, whether or
                            // not it succeeded. Validation failures and earlier read errors skip
                            // it.
                            MainContext.AddAction("Adjustment mV Write");
                        }
                        else
                        {
                            ThreadAction = null;
                            MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
                        }
                    }
                    catch (Exception err)
                    {
                        ThreadAction = null;
                        MsgError = err.Message;
                    }
                });
            }
            catch (Exception err)
            {
                ThreadAction = null;
                MsgError = err.Message;
            }
        }


        public ICommand R400ZeroCommand { get; internal set; }

        void Create_R400ZeroCommand()
        {
            R400ZeroCommand = new DelegateCommand(Execute_R400ZeroCommand, CanExecute_R400ZeroCommand);

        }
        bool CanExecute_R400ZeroCommand(object parameter)
        {
            return true;
        }

        void Execute_R400ZeroCommand(object parameter)
        {
            // This works like the mV Zero command: it parses the current R400 reading and pairs it
            // with the typed real zero, then repaints the text box black through the
            // self-assignment.
            R400zeroV = Decimal.Parse(R400Reading, System.Globalization.CultureInfo.InvariantCulture);
            R400zeroR = R400RealZero;

            R400OldRealZero = R400RealZero;

            R400RealZero = R400OldRealZero;
        }

        public ICommand R400SpanCommand { get; internal set; }
        void Create_R400SpanCommand()
        {
            R400SpanCommand = new DelegateCommand(Execute_R400SpanCommand, CanExecute_R400SpanCommand);

        }
        bool CanExecute_R400SpanCommand(object parameter)
        {
            return true;
        }

        void Execute_R400SpanCommand(object parameter)
        {
            // This is the span capture for the R400 tab.
            R400spanV = Decimal.Parse(R400Reading, System.Globalization.CultureInfo.InvariantCulture);
            R400spanR = R400RealSpan;

            R400OldRealSpan = R400RealSpan;

            R400RealSpan = R400OldRealSpan;
        }

        public ICommand R400CalcCommand { get; internal set; }
        void Create_R400CalcCommand()
        {
            R400CalcCommand = new DelegateCommand(Execute_R400CalcCommand, CanExecute_R400CalcCommand);

        }
        bool CanExecute_R400CalcCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// This is the R400 counterpart of the mV Calc command. It uses ReadAjuste_R400 for the
        /// current m and b and the R400 capture fields, and shows the result without writing it.
        /// </summary>
        void Execute_R400CalcCommand(object parameter)
        {
            MsgError="";
            try
            {
                ThreadAction = new Action(() =>
                {
                    //Cal
                    try
                    {
                        decimal m = 1;
                        decimal b = 0;
                        float alpha2;
                        float beta2;
                        int error = AppGlobal.protocol.ReadAjuste_R400(out alpha2, out beta2);
                        if (error == CalnoFenErrorCodes.RTMERR_NONE)
                        {
                            m = Decimal.Round((decimal)alpha2, 6);
                            b = Decimal.Round((decimal)beta2, 6);
                        }
                        else
                        {
                            if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                            {
                                 MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
                            }));
                        }

                        if (error == CalnoFenErrorCodes.RTMERR_NONE)
                        {
                            decimal A0I1 = (R400zeroV - b) / m;
                            decimal A1I1 = (R400spanV - b) / m;
                            decimal R400Alfa = (R400spanR - R400zeroR) / (A1I1 - A0I1);

                            decimal R400BetaCalc = R400Alfa * (R400zeroR - A0I1);
 
                            if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                            {
                                R400Alpha = Decimal.Round(R400Alfa, 6);
                                R400Beta = Decimal.Round(R400BetaCalc, 6);
                            }));
                        }
                    }
                    catch (Exception err)
                    {
                        MsgError = err.Message;
                    }
                    ThreadAction = null;

                });
            }
            catch (Exception err)
            {
                MsgError = err.Message;
            }
        }

        public ICommand R400ReadCommand { get; internal set; }
        void Create_R400ReadCommand()
        {
            R400ReadCommand = new DelegateCommand(Execute_R400ReadCommand, CanExecute_R400ReadCommand);

        }
        bool CanExecute_R400ReadCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// This loads the R400 adjustment stored in the device into both the compare and displayed
        /// coefficients.
        /// </summary>
        void Execute_R400ReadCommand(object parameter)
        {
            MsgError="";
            ThreadAction = new Action(() =>
            {
                float alpha2;
                float beta2;
                int error = AppGlobal.protocol.ReadAjuste_R400(out alpha2, out beta2);

                if (error == CalnoFenErrorCodes.RTMERR_NONE)
                {
                    if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                    {
                        decimal t;
                        R400OldAlpha = t = Decimal.Round((decimal)alpha2, 6);
                        R400Alpha = t;
                        R400OldBeta = t = Decimal.Round((decimal)beta2, 6);
                        R400Beta = t;
                    }));
                }
                else
                {
                    MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
                }
                ThreadAction = null;
            });
        }

        public ICommand R400WriteCommand { get; internal set; }
        void Create_R400WriteCommand()
        {
            R400WriteCommand = new DelegateCommand(Execute_R400WriteCommand, CanExecute_R400WriteCommand);

        }
        bool CanExecute_R400WriteCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// This is the R400 counterpart of the mV Write command. It reads the current adjustment,
        /// fits the captured points, applies the same limits, writes with WriteAjuste_R400, and
        /// refreshes the compare values on success.
        /// </summary>
        void Execute_R400WriteCommand(object parameter)
        {
            MsgError="";
            try
            {
                ThreadAction = new Action(() =>
                {
                    //Cal
                    try
                    {
                        decimal m = 1;
                        decimal b = 0;
                        float alpha2;
                        float beta2;
                        int error = AppGlobal.protocol.ReadAjuste_R400(out alpha2, out beta2);

                        if (error == CalnoFenErrorCodes.RTMERR_NONE)
                        {
                            m = Decimal.Round((decimal)alpha2, 6);
                            b = Decimal.Round((decimal)beta2, 6);
                        }
                        else
                        {
                            MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
                        }

                        if (error == CalnoFenErrorCodes.RTMERR_NONE)
                        {
                            decimal A0I1 = (R400zeroV - b) / m;
                            decimal A1I1 = (R400spanV - b) / m; 
                            decimal R400Alfa = (R400spanR - R400zeroR) / (A1I1 - A0I1);

                            decimal R400BetaCalc = R400Alfa * (R400zeroR - A0I1);


                            // These are the same limits as the mV write. The throw skips the write
                            // and the inner catch turns it into MsgError.
                            if (R400Alfa < (decimal)0.95)
                            {
                                throw new Exception("Alpha value lower than 0.95");
                            }

                            if (R400Alfa > (decimal)1.05)
                            {
                                throw new Exception("Alpha value greater than 1.05");
                            }

                            if (R400BetaCalc < -(decimal)0.05)
                            {
                                throw new Exception("Beta value lower than -0.05");
                            }

                            if (R400BetaCalc > (decimal)0.05)
                            {
                                throw new Exception("Beta value greater than 0.05");
                            }


                            if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                            {
                                R400Alpha = Decimal.Round(R400Alfa, 6);
                                R400Beta = Decimal.Round(R400BetaCalc, 6);
                            }));

                            alpha2 = (float)R400Alpha;
                            beta2 = (float)R400Beta;
                            error = AppGlobal.protocol.WriteAjuste_R400(alpha2, beta2);
                            if (error != CalnoFenErrorCodes.RTMERR_NONE)
                            {
                                MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
                            }
                            else
                            {
                                if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                                {

                                    R400OldAlpha = R400Alpha;
                                    R400Alpha = R400OldAlpha;

                                    R400OldBeta = R400Beta;
                                    R400Beta = R400OldBeta;
                                }));
                            }
                            ThreadAction = null;


                            // As on the mV tab, the log entry follows the write attempt regardless
                            // of its result.
                            MainContext.AddAction("Adjustment R400 Write");

                        }
                        else
                        { 
                            MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
                            ThreadAction = null;
                        }
                    }
                    catch (Exception err)
                    {
                        ThreadAction = null;
                        MsgError = err.Message;
                    }
                });
            }
            catch (Exception err)
            {
                MsgError = err.Message;
                ThreadAction = null;
            }
        }

        public ICommand R4KZeroCommand { get; internal set; }

        void Create_R4KZeroCommand()
        {
            R4KZeroCommand = new DelegateCommand(Execute_R4KZeroCommand, CanExecute_R4KZeroCommand);

        }
        bool CanExecute_R4KZeroCommand(object parameter)
        {
            return true;
        }

        void Execute_R4KZeroCommand(object parameter)
        {
            // This is the R4K zero capture: it parses the current reading, pairs it with the typed
            // real zero and repaints the text box black.
            R4KzeroV = Decimal.Parse(R4KReading, System.Globalization.CultureInfo.InvariantCulture);
            R4KzeroR = R4KRealZero;

            R4KOldRealZero = R4KRealZero;

            R4KRealZero = R4KOldRealZero;
        }

        public ICommand R4KSpanCommand { get; internal set; }
        void Create_R4KSpanCommand()
        {
            R4KSpanCommand = new DelegateCommand(Execute_R4KSpanCommand, CanExecute_R4KSpanCommand);

        }
        bool CanExecute_R4KSpanCommand(object parameter)
        {
            return true;
        }

        void Execute_R4KSpanCommand(object parameter)
        {
            // This is the R4K span capture.
            R4KspanV = Decimal.Parse(R4KReading, System.Globalization.CultureInfo.InvariantCulture);
            R4KspanR = R4KRealSpan;

            R4KOldRealSpan = R4KRealSpan;

            R4KRealSpan = R4KOldRealSpan;
        }

        public ICommand R4KCalcCommand { get; internal set; }
        void Create_R4KCalcCommand()
        {
            R4KCalcCommand = new DelegateCommand(Execute_R4KCalcCommand, CanExecute_R4KCalcCommand);

        }
        bool CanExecute_R4KCalcCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// This is the R4K counterpart of the Calc command, using ReadAjuste_R4K and the R4K
        /// capture fields. The result is only shown.
        /// </summary>
        void Execute_R4KCalcCommand(object parameter)
        {
            MsgError="";
            try
            {
                ThreadAction = new Action(() =>
                {
                    //Cal
                    try
                    {
                        decimal m = 1;
                        decimal b = 0;
                        float alpha2;
                        float beta2;
                        int error = AppGlobal.protocol.ReadAjuste_R4K(out alpha2, out beta2);
                        if (error == CalnoFenErrorCodes.RTMERR_NONE)
                        {
                            m = Decimal.Round((decimal)alpha2, 6);
                            b = Decimal.Round((decimal)beta2, 6);
                        }
                        else
                        {
                            MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
                        }

                        if (error == CalnoFenErrorCodes.RTMERR_NONE)
                        {
                            decimal A0I1 = (R4KzeroV - b) / m;
                            decimal A1I1 = (R4KspanV - b) / m; 
                            decimal R4KAlfa = (R4KspanR - R4KzeroR) / (A1I1 - A0I1);

                            decimal R4KBetaCalc = R4KAlfa * (R4KzeroR - A0I1);
 
                            if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                            {
                                R4KAlpha = Decimal.Round(R4KAlfa, 6);
                                R4KBeta = Decimal.Round(R4KBetaCalc, 6);
                            }));
                        }
                    }
                    catch (Exception err)
                    {
                        MsgError = err.Message;
                    }
                    ThreadAction = null;

                });
            }
            catch (Exception err)
            {
                MsgError = err.Message;
            }
        }

        public ICommand R4KReadCommand { get; internal set; }
        void Create_R4KReadCommand()
        {
            R4KReadCommand = new DelegateCommand(Execute_R4KReadCommand, CanExecute_R4KReadCommand);

        }
        bool CanExecute_R4KReadCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// This loads the R4K adjustment stored in the device into both the compare and displayed
        /// coefficients.
        /// </summary>
        void Execute_R4KReadCommand(object parameter)
        {
            MsgError="";
            ThreadAction = new Action(() =>
            {
                float alpha2;
                float beta2;
                int error = AppGlobal.protocol.ReadAjuste_R4K(out alpha2, out beta2);

                if (error == CalnoFenErrorCodes.RTMERR_NONE)
                {
                    if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                    {
                        decimal t;
                        R4KOldAlpha = t = Decimal.Round((decimal)alpha2, 6);
                        R4KAlpha = t;
                        R4KOldBeta = t = Decimal.Round((decimal)beta2, 6);
                        R4KBeta = t;
                    }));
                }
                else
                {
                    MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
                }        
                ThreadAction = null;
            });
        }

        public ICommand R4KWriteCommand { get; internal set; }
        void Create_R4KWriteCommand()
        {
            R4KWriteCommand = new DelegateCommand(Execute_R4KWriteCommand, CanExecute_R4KWriteCommand);

        }
        bool CanExecute_R4KWriteCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// This is the R4K counterpart of the Write command with the same limits. Here the log
        /// entry is added only after a successful WriteAjuste_R4K. ThreadAction is cleared at the
        /// end of the action on every path.
        /// </summary>
        void Execute_R4KWriteCommand(object parameter)
        {
            MsgError="";
            try
            {
                ThreadAction = new Action(() =>
                {
                    //Cal
                    try
                    {
                        decimal m = 1;
                        decimal b = 0;

                        float alpha2;
                        float beta2;
                        int error = AppGlobal.protocol.ReadAjuste_R4K(out alpha2, out beta2);

                        if (error == CalnoFenErrorCodes.RTMERR_NONE)
                        {
                            m = Decimal.Round((decimal)alpha2, 6);
                            b = Decimal.Round((decimal)beta2, 6);
                        }
                        else
                        {
                            MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
                        }

                        if (error == CalnoFenErrorCodes.RTMERR_NONE)
                        {

                            decimal A0I1 = (R4KzeroV - b) / m;
                            decimal A1I1 = (R4KspanV - b) / m; 
                            decimal R4KAlfa = (R4KspanR - R4KzeroR) / (A1I1 - A0I1);

                            decimal R4KBetaCalc = R4KAlfa * (R4KzeroR - A0I1);


                            if (R4KAlfa < (decimal)0.95)
                            {
                                throw new Exception("Alpha value lower than 0.95");
                            }

                            if (R4KAlfa > (decimal)1.05)
                            {
                                throw new Exception("Alpha value greater than 1.05");
                            }

                            if (R4KBetaCalc < -(decimal)0.05)
                            {
                                throw new Exception("Beta value lower than -0.05");
                            }

                            if (R4KBetaCalc > (decimal)0.05)
                            {
                                throw new Exception("Beta value greater than 0.05");
                            }


                            if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                            {
                                R4KAlpha = Decimal.Round(R4KAlfa, 6);
                                R4KBeta = Decimal.Round(R4KBetaCalc, 6);
                            }));

                            alpha2 = (float)R4KAlpha;
                            beta2 = (float)R4KBeta;
                            error = AppGlobal.protocol.WriteAjuste_R4K(alpha2, beta2);
                            if (error != CalnoFenErrorCodes.RTMERR_NONE)
                            {
                                MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
                            }
                            else
                            {
                                if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                                {

                                    R4KOldAlpha = R4KAlpha;
                                    R4KAlpha = R4KOldAlpha;

                                    R4KOldBeta = R4KBeta;
                                    R4KBeta = R4KOldBeta;

                                }));

                                MainContext.AddAction("Adjustment R4K Write");
                            }
                            ThreadAction = null;
                        }
                    }
                    catch (Exception err)
                    {
                        MsgError = err.Message;
                    }
                    ThreadAction = null;
                });
            }
            catch (Exception err)
            {
                MsgError = err.Message;
            }
        }


        public ICommand CalcCJCommand { get; internal set; }
        void Create_CalcCJCommand()
        {
            CalcCJCommand = new DelegateCommand(Execute_CalcCJCommand, CanExecute_CalcCJCommand);

        }
        bool CanExecute_CalcCJCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Queued in ThreadAction like the other commands, so the read thread makes the requests.
        /// </summary>
        void Execute_CalcCJCommand(object parameter)
        {
            ThreadAction = new Action(() =>
            {
            for (int i = 0; i < 8; i++)
            {
                byte[] data = new byte[4];
                if (BlockCJList[i].IsOn)
                {
                    // Each block has four bytes in the device adjustment area at 48 + i * 4: block
                    // 0 at 48 and block 7 at 76.
                    int error=AppGlobal.protocol.ReadAjuste(data, (byte)(48 + i*4), 4);
                    if (error == CalnoFenErrorCodes.RTMERR_NONE)
                    {

                        // BitConverter decodes the bytes in the machine's byte order, the same
                        // order WriteCJOffsets uses when it encodes offsets.
                        float fdata=BitConverter.ToSingle(data, 0);
                        // Converting NaN to decimal throws OverflowException, so slots whose bytes
                        // form a NaN are skipped. A failed read also leaves the block's offset
                        // unchanged and sets no message.
                        if (!Single.IsNaN(fdata))
                        {
                            Decimal offset = (decimal)fdata;
                            if (!window.IsClosing)
                            {
                                window.Dispatcher.Invoke(new Action(() =>
                                {
                                    // Example: with CJReal 23.0, a block reading of 22.6 and a
                                    // stored offset of 0.1, the new offset is 23.0 - 22.6 + 0.1 =
                                    // 0.5. It is painted red because it is not yet in the device.
                                    BlockCJList[i].Offset = CJReal-BlockCJList[i].Reading+offset;
                                    BlockCJList[i].OffsetColor = Brushes.Red;
                                }));
                            }
                        }
                    }
                }
            }
            ThreadAction = null;
            });
        }


        public ICommand ResetCJCommand { get; internal set; }
        void Create_ResetCJCommand()
        {
            ResetCJCommand = new DelegateCommand(Execute_ResetCJCommand, CanExecute_ResetCJCommand);

        }
        bool CanExecute_ResetCJCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// This clears the offsets only on screen, for enabled blocks, and sends nothing to the
        /// device. It runs on the UI thread, where Dispatcher.Invoke executes the delegate
        /// directly.
        /// </summary>
        void Execute_ResetCJCommand(object parameter)
        {
            for (int i = 0; i < 8; i++)
            {
                if (BlockCJList[i].IsOn)
                {
                            if (!window.IsClosing)
                            {
                                window.Dispatcher.Invoke(new Action(() =>
                                {
                                    BlockCJList[i].Offset = 0;
                                    BlockCJList[i].OffsetColor = Brushes.Black;
                                }));
                            }
                }
            }
        }

        public ICommand ReadCJCommand { get; internal set; }
        void Create_ReadCJCommand()
        {
            ReadCJCommand = new DelegateCommand(Execute_ReadCJCommand, CanExecute_ReadCJCommand);
        }
        bool CanExecute_ReadCJCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// This shows the offsets currently stored in the device, in black, for enabled blocks. A
        /// failed read sets MsgError, and when several blocks fail, the last failure's message is
        /// the one left.
        /// </summary>
        void Execute_ReadCJCommand(object parameter)
        {
            MsgError="";
            ThreadAction = new Action(() =>
            {
                for (int i = 0; i < 8; i++)
                {
                    byte[] data = new byte[4];
                    if (BlockCJList[i].IsOn)
                    {
                        int error=AppGlobal.protocol.ReadAjuste(data,(byte)(48 + i*4) , 4);
                        if (error == CalnoFenErrorCodes.RTMERR_NONE)
                        {

                        float fdata=BitConverter.ToSingle(data, 0);
                        if (!Single.IsNaN(fdata))
                            {
                                {
                                    if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                                    {
                                        BlockCJList[i].Offset =(decimal) fdata; 
                                        BlockCJList[i].OffsetColor = Brushes.Black;
                                    }));
                                }
                            }
                        }
                        else
                        {
                            MsgError= CalnoFenErrorCodes.GetErrorMsg(error);
                        }
                    }
                }
                ThreadAction = null;
            });
        }


        public ICommand WriteCJCommand { get; internal set; }
        void Create_WriteCJCommand()
        {
            WriteCJCommand = new DelegateCommand(Execute_WriteCJCommand, CanExecute_WriteCJCommand);

        }
        bool CanExecute_WriteCJCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// The log entry is added immediately on the UI thread, before the queued write has run.
        /// </summary>
        void Execute_WriteCJCommand(object parameter)
        {
            MsgError="";
            ThreadAction = new Action(WriteCJOffsets);

          MainContext.AddAction("Adjustment CJ Write");
        }
        /// <summary>
        /// This works in two passes over the enabled blocks. The first recomputes each offset
        /// exactly as CalcCJCommand does, from the offset currently in the device. The second
        /// writes every enabled block's Offset back to its 48 + i * 4 slot and paints it black on
        /// success. The stored offset is part of the sum, so running it again adds CJReal minus the
        /// new reading on top of the value just written.
        /// </summary>
        private void WriteCJOffsets()
        {
                for (int i = 0; i < 8; i++)
                {
                    byte[] data = new byte[4];
                    if (BlockCJList[i].IsOn)
                    {
                        int error=AppGlobal.protocol.ReadAjuste(data, (byte)(48 + i * 4), 4);
                        if (error == CalnoFenErrorCodes.RTMERR_NONE)
                        {
                            float fdata=BitConverter.ToSingle(data, 0);
                            if (!Single.IsNaN(fdata))
                            {
                            decimal offset = (decimal)fdata;
                                if (!window.IsClosing)
                                {
                                    window.Dispatcher.Invoke(new Action(() =>
                                    {
                                        BlockCJList[i].Offset = CJReal-BlockCJList[i].Reading+offset;
                                        BlockCJList[i].OffsetColor = Brushes.Red;
                                    }));
                                }
                            }
                        }
                    }
                }
                
                for (int i = 0; i < 8; i++)
                {

                    if (BlockCJList[i].IsOn)
                    {
                        // The offset is narrowed to float and encoded with BitConverter into four
                        // bytes, matching the four-byte slot and the decoding used when reading.
                        byte[] data = System.BitConverter.GetBytes((float)BlockCJList[i].Offset);
                        int error=AppGlobal.protocol.WriteAjuste(data, (byte)(48 + i*4), 4);
                        if (error == CalnoFenErrorCodes.RTMERR_NONE)
                        {
                            if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                            {
                                BlockCJList[i].OffsetColor = Brushes.Black;
                            }));
                        }
                        else
                        {
                            if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                            {
                                // Each failed block sets MsgError, so only the last failure's
                                // message remains.
                                MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
                            }));
                        }
                    }
                }
                ThreadAction = null;
        }



        public ICommand ReadAllCommand { get; internal set; }
        void Create_ReadAllCommand()
        {
            ReadAllCommand = new DelegateCommand(Execute_ReadAllCommand, CanExecute_ReadAllCommand);

        }
        bool CanExecute_ReadAllCommand(object parameter)
        {
            return true;
        }

        void Execute_ReadAllCommand(object parameter)
        {
            MsgError="";
            // The laboratory name and date are read on the read thread and applied in a single
            // Invoke, so the text, date and LabIndex change together.
            ThreadAction = new Action(() =>
                {
                        string lab;
                        DateTime date;
                        int error = AppGlobal.protocol.ReadAjuste_Lab(out lab,out date);
                        if (!window.IsClosing) window.Dispatcher.Invoke(new Action(() =>
                            {
                        if (error != CalnoFenErrorCodes.RTMERR_NONE)
                        {
                            MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
                        }
                        else
                        {
                            Laboratory = lab;
                            AdjustmentDate = date;
                            // Only exact matches of the three laboratory names give indexes 0 to
                            // 2. Any other text, including an empty one, gives 3.
                            if (lab == "JALMEVEX, S.L.") LabIndex = 0;
                            else if (lab == "Northfield Labs") LabIndex = 1;
                            else if (lab == "Vellelia Oy Ab") LabIndex = 2;
                            else LabIndex = 3;
                        }
                            }));
                ThreadAction = null;

            });

        }


        public ICommand WriteAllCommand { get; internal set; }
        void Create_WriteAllCommand()
        {
            WriteAllCommand = new DelegateCommand(Execute_WriteAllCommand, CanExecute_WriteAllCommand);

        }
        bool CanExecute_WriteAllCommand(object parameter)
        {
            return true;
        }

        void Execute_WriteAllCommand(object parameter)
        {
                    // Both confirmations must be answered Yes (or OK) before anything is queued.
                    // Answering No to either returns without a device request.
                    MessageBoxResult rsval = MessageBox.Show("Are you sure to write the ajustaments permanently?", 
                        "Write to RTM confirmation 1", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (rsval == MessageBoxResult.OK || rsval == MessageBoxResult.Yes)
                    {
                    MessageBoxResult rsval2 = MessageBox.Show("The ajustaments will be write in the RTM permanently, are you sure?", 
                        "Write to RTM confirmation 2", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (rsval2 == MessageBoxResult.OK || rsval2 == MessageBoxResult.Yes)
                    {

                                        string lab;
                                        // LabIndex 0 to 2 selects one of the fixed names. Any
                                        // other value, including the initial -1, sends the free
                                        // text in Laboratory.
                                        if (LabIndex == 0) lab = "JALMEVEX, S.L.";
                                        else if (LabIndex == 1) lab = "Northfield Labs";
                                        else if (LabIndex == 2) lab = "Vellelia Oy Ab";
                                        else lab = Laboratory;

                                        // Queued in ThreadAction, and only the laboratory and date
                                        // are sent. The adjustments themselves are written by their
                                        // own commands.
                                        DateTime date = AdjustmentDate;
                                        // The lab name and date are local copies taken on the UI
                                        // thread, so edits made after queuing do not change what
                                        // the read thread sends.
                                        ThreadAction = new Action(() =>
                                        {
                                            int error = AppGlobal.protocol.WriteAjuste_Lab(lab, date);
                                            if (error != CalnoFenErrorCodes.RTMERR_NONE)
                                                MsgError = CalnoFenErrorCodes.GetErrorMsg(error);
                                            ThreadAction = null;
                                        });
                        }
                    }
        }
    }
    }
