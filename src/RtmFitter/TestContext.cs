/*
 * View model behind the test window: it mirrors per-channel and general device settings kept in
 * AppGlobal.Config, and it runs a background loop that polls channel readings over a serial link.
 * The constructor builds the channel rows from AppGlobal.Config.Channels and fifty special-sensor
 * slots, creates the commands, starts the read thread and starts a timer. The read thread owns the
 * serial port and the protocol object. On each pass it may read the internal temperature
 * (requested by the timer), then runs any queued ThreadAction, then reads one channel if it is
 * selected and tab 0 is showing. It hands results back through window.Dispatcher. The device
 * commands never use the port directly: they store a closure in ThreadAction, which the thread
 * runs and which then clears itself.
 */
namespace RtmFitter
{
    using GUI;
    using GUI.Controllers;
    using RtmFitter.CalnoFen;
    using RtmFitter.Tools;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;

    /// <summary>
    /// Raises PropertyChanged for every bindable value. Computed properties have no backing field,
    /// so their change events are raised by whichever setter or refresh method alters their source.
    /// </summary>
    public class TestContext : INotifyPropertyChanged
    {

        #region Events
        
        /// <summary>
        /// Length of the ReadColors cycle. Both ColorIndex and TempColorIndex wrap back to 0 when
        /// they reach this count.
        /// </summary>
        private const int NumReadingColors = 2;
        /// <summary>
        /// Seconds between timer ticks. A tick only raises a flag, so the actual temperature read
        /// waits for the read thread's next pass.
        /// </summary>
        private const int TemperatureRefreshIntervalSec = 10;
        private TestWindow window;
        /// <summary>
        /// Alternating brushes. Channel rows switch colour once per full sweep and the temperature
        /// switches on every new value, so a colour change shows the value is fresh.
        /// </summary>
        private SolidColorBrush[] ReadColors = new SolidColorBrush[] { Brushes.Blue, Brushes.Green };
        /// <summary>
        /// A new Thread is created each time ReadThreadIsOn is set to true.
        /// </summary>
        private Thread ReadThread;
        /// <summary>
        /// Ticks run on the UI dispatcher. The read thread stops this timer in its finally block,
        /// just before it closes the window.
        /// </summary>
        private volatile DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Single-slot mailbox from the UI to the read thread. A command assigns a closure here,
        /// and a second command issued before the thread reaches it replaces the first. Every
        /// closure set in this class ends by assigning null, so an action that did not clear itself
        /// would run again on every pass.
        /// </summary>
        private volatile Action ThreadAction = null;

        public delegate void EndReadEventHandler(object sender, EventArgs e);
        public delegate void ReadEventHandler(object sender, ReadEventArgs rea);

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the delegate to a local first, so the null check and the call see the same list
        /// of handlers.
        /// </summary>
        protected void RaisePropertyChangedEvent(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public event ReadEventHandler Readed;
        /// <summary>
        /// Invoked from inside the read thread's Dispatcher.Invoke, so Readed handlers run on the
        /// UI thread after the channel row has been updated.
        /// </summary>
        protected virtual void OnReaded(ReadEventArgs rea)
        {
            if (Readed != null) Readed(this, rea);
        }

        public event EndReadEventHandler EndRead;
        /// <summary>
        /// Invoked directly on the read thread when the channel counter wraps, so EndRead handlers
        /// do not run on the UI thread.
        /// </summary>
        protected virtual void OnEndRead(EventArgs e)
        {
            if (EndRead != null) EndRead(this, e);
        }

        #endregion


        #region Public properties

        string _MsgError;
        /// <summary>
        /// The setter can be called from the read thread by the queued actions, so it does all its
        /// work inside Dispatcher.Invoke. That call blocks the caller until the UI has applied it.
        /// A blank message restores the window background; any other text turns the box light
        /// yellow.
        /// </summary>
        public string MsgError
        {
            get { return _MsgError; }
            set
            {
                window.Dispatcher.Invoke((Action)(() =>
                {
                    _MsgError = value;
                    if (string.IsNullOrWhiteSpace(_MsgError)) window.MsgErrorTextBox.Background = window.Background;
                    else window.MsgErrorTextBox.Background = Brushes.LightYellow;
                    window.MsgErrorTextBox.Foreground = window.Foreground;
                    RaisePropertyChangedEvent(nameof(MsgError));
                }));
            }
        }

        string _InternalTemperature;
        /// <summary>
        /// Advanced by the read thread after each full sweep of the channels; used on the UI thread
        /// to colour the rows read in that sweep.
        /// </summary>
        int ColorIndex = 0;
        /// <summary>
        /// Starts at 0, so the first temperature value shown gets ReadColors[1] (green) and the
        /// second gets ReadColors[0] (blue).
        /// </summary>
        int TempColorIndex = 0;
        /// <summary>
        /// Set on the UI thread by the read loop. Each set flips TempColorIndex: 0 becomes 1, then
        /// 2 wraps to 0. The set also updates TemperatureColor, so the displayed colour alternates
        /// with every new reading, even if the text is unchanged.
        /// </summary>
        public string InternalTemperature
        {
            get { return _InternalTemperature; }
            set
            {
                _InternalTemperature = value;
                TempColorIndex += 1;
                if (TempColorIndex >= NumReadingColors) TempColorIndex = 0;
                TemperatureColor = ReadColors[TempColorIndex];
                RaisePropertyChangedEvent(nameof(InternalTemperature));
            }
        }

        private SolidColorBrush _TemperatureColor = Brushes.Blue;
        public SolidColorBrush TemperatureColor
        {
            get { return _TemperatureColor;}
            set
            {
                _TemperatureColor = value;
                RaisePropertyChangedEvent(nameof(TemperatureColor));
            }
        }

        int _TabIndex;
        /// <summary>
        /// The read thread takes a snapshot of this value on each pass and reads channels only
        /// while it is 0.
        /// </summary>
        public int TabIndex
        {
            get { return _TabIndex;}
            set
            {
                _TabIndex = value;
                RaisePropertyChangedEvent(nameof(TabIndex));
            }
        }

        /// <summary>
        /// -1 means no channel is selected. Every channel-dependent getter and setter checks for it
        /// before indexing Channels or passing the index to AppGlobal.Config.
        /// </summary>
        int _ChannelIndex = -1;
        /// <summary>
        /// True only while ChannelIndex rebuilds SensorType_Items. While it is set,
        /// SensorType_Index ignores any value assigned to it, so the channel's stored Sensor byte
        /// is not overwritten while the list is being cleared and refilled.
        /// </summary>
        bool IsBlocked = false;

        /// <summary>
        /// The order matters. First Grupo changes, then the sensor list is rebuilt for that group
        /// with writes blocked. Only then is the channel's own sensor code looked up and assigned
        /// back through SensorType_Index. If that code is not in the rebuilt list, the lookup
        /// yields null and the setter stores 0 in the channel's Sensor. Finally every per-channel
        /// property is re-raised so bindings re-read the new channel.
        /// </summary>
        public int ChannelIndex
        {
            get { return _ChannelIndex;}
            set
            {
                IsBlocked = true;
                _ChannelIndex = value;
                RaisePropertyChangedEvent(nameof(ChannelIndex));
                RaisePropertyChangedEvent(nameof(Grupo));
                Ajust_TipoSondaListBox();
                IsBlocked = false;
                if (value != -1)
                {
                    byte tsens = Channels[value].Canal.Sensor;
                    RTMSonda sonda = SensorType_Items.FirstOrDefault(p => p.RTMCode == tsens);
                    SensorType_Index = sonda;
                }
                
                RaisePropertyChangedEvent(nameof(SensorType_Index));
                RaisePropertyChangedEvent(nameof(Config_Wire_Config));
                RaisePropertyChangedEvent(nameof(Config_CJ));
                RaisePropertyChangedEvent(nameof(Electric));
                RaisePropertyChangedEvent(nameof(Temperature));
                RaisePropertyChangedEvent(nameof(Units_Index));
                RaisePropertyChangedEvent(nameof(IsR400));
                RaisePropertyChangedEvent(nameof(IsR4K));
                RaisePropertyChangedEvent(nameof(Is1mA));
                RaisePropertyChangedEvent(nameof(Is141mA));
            }
        }

        public ObservableCollection<TestChannel> Channels
        {
            get; set;
        }

        /// <summary>
        /// Splits the channel index into bands: 0 to 7 give 0, 8 to 15 give 1, 16 and above give 2,
        /// and no selection gives -1. For example, ChannelIndex 12 yields 1. The setter is empty,
        /// so any value written by a binding is discarded.
        /// </summary>
        public int Grupo
        {
            get
            {
                if (ChannelIndex >= 0 )
                {
                    if (ChannelIndex < 8) return 0;
                    if (ChannelIndex < 16) return 1;
                    return 2;
                }
                return -1;
            }
            set
            {
            }
        }

        public ObservableCollection<RTMSonda> SensorType_Items
        {
            get; set;
        }

        /// <summary>
        /// Refills SensorType_Items for the current Grupo. Group 0 gets TCList. Groups 1 and 2 get
        /// RList, but the entry with RTMCode 205 is kept only for group 2. With Grupo -1 the list
        /// stays empty and both canvases are hidden.
        /// </summary>
        void Ajust_TipoSondaListBox()
        {
            SensorType_Items.Clear();
            switch (Grupo)
            {
                case 0:
                    foreach (RTMSonda sonda in AppGlobal.Sondas.TCList)
                    {
                        SensorType_Items.Add(sonda);
                    }
                    break;
                case 1:
                case 2:
                    foreach (RTMSonda sonda in AppGlobal.Sondas.RList)
                    {
                        if (sonda.RTMCode != 205 || Grupo == 2)
                        {
                            SensorType_Items.Add(sonda);
                        }
                    }
                    break;
            }
            if (Grupo == 0) Canvas_Add1_Visibility = Visibility.Visible;
            else Canvas_Add1_Visibility = Visibility.Hidden;
            if (Grupo == 1 || Grupo == 2) Canvas_Add2_Visibility = Visibility.Visible;
            else Canvas_Add2_Visibility = Visibility.Hidden;
        }

        public RTMSonda SensorType_Index
        {
            // Returns null when no channel is selected or the channel's Sensor is 0. Otherwise it
            // returns the item in the current list whose RTMCode matches, which is also null if
            // the code is not in that list.
            get 
            {
                if (ChannelIndex == -1) return null;
                byte tsens = Channels[ChannelIndex].Canal.Sensor;
                if (tsens == 0) return null;
                return SensorType_Items.FirstOrDefault(p => p.RTMCode == tsens);
            }
            // Does nothing with no channel selected or while IsBlocked is set. Choosing null
            // stores sensor code 0 on the channel.
            set
            {
                if (ChannelIndex == -1 || IsBlocked) return;
                byte tsens = (value == null) ? (byte)0 : value.RTMCode;
                Channels[ChannelIndex].Canal.Sensor = tsens;
                RaisePropertyChangedEvent(nameof(SensorType_Index));
            }
        }

        volatile Visibility _Canvas_Add1_Visibility = Visibility.Hidden;
        public Visibility Canvas_Add1_Visibility
        {
            get { return _Canvas_Add1_Visibility;}
            set
            {
                _Canvas_Add1_Visibility = value;
                RaisePropertyChangedEvent(nameof(Canvas_Add1_Visibility));
            }
        }

        volatile Visibility _Canvas_Add2_Visibility = Visibility.Hidden;
        public Visibility Canvas_Add2_Visibility
        {
            get { return _Canvas_Add2_Visibility;}
            set
            {
                _Canvas_Add2_Visibility = value;
                RaisePropertyChangedEvent(nameof(Canvas_Add2_Visibility));
            }
        }

        /// <summary>
        /// Gets and sets the per-channel value through AppGlobal.Config, using ChannelIndex cast to
        /// byte. A value of -1 is not stored, but the change event is still raised so the binding
        /// re-reads the current value.
        /// </summary>
        public int Config_CJ
        {
            get
            {
                if (ChannelIndex == -1) return -1;
                else return AppGlobal.Config.GetCJ_Config((byte)ChannelIndex);
            }
            set
            {
                if (ChannelIndex != -1 && value != -1) AppGlobal.Config.SetCJ_Config((byte)ChannelIndex, (byte)value);
                RaisePropertyChangedEvent(nameof(Config_CJ));
            }
        }

        /// <summary>
        /// Same pattern as Config_CJ: -1 is never written, and the event is raised either way.
        /// </summary>
        public int Config_Wire_Config
        {
            get
            {
                if (ChannelIndex == -1) return -1;
                else return AppGlobal.Config.GetWire_Config((byte)ChannelIndex);
            }
            set
            {
                if (ChannelIndex != -1 && value != -1) AppGlobal.Config.SetWire_Config((byte)ChannelIndex, (byte)value);
                RaisePropertyChangedEvent(nameof(Config_Wire_Config));
            }
        }

        /// <summary>
        /// The CJManual value last written to, or read from, the device. It is updated by the read
        /// thread after WriteGeneralConf and by ReadGlobalConfCommand.
        /// </summary>
        float OldCJManual = 0;
        public float Config_CJManual
        {
            get
            {
                return AppGlobal.Config.GeneralConfig.CJManual;
            }
            // Stores the new value, then colours CjTextBox red when the value differs from
            // OldCJManual and black when it matches. The box therefore stays red until the read
            // thread has written the value out.
            set
            {
                AppGlobal.Config.GeneralConfig.CJManual = value;
                if (OldCJManual != AppGlobal.Config.GeneralConfig.CJManual)
                {
                    window.CjTextBox.Foreground = Brushes.Red;
                }
                else
                {
                    window.CjTextBox.Foreground = Brushes.Black;
                }
                RaisePropertyChangedEvent(nameof(Config_CJManual));
            }
        }

        public bool Config_Isolated_TC_Flag
        {
            get
            {
                return AppGlobal.Config.GeneralConfig.Isolated_TC_Flag;
            }
            set
            {
                AppGlobal.Config.GeneralConfig.Isolated_TC_Flag = value;
                RaisePropertyChangedEvent(nameof(Config_Isolated_TC_Flag));
            }
        }

        public bool Config_Permanent_Power_Flag
        {
            get
            {
                return AppGlobal.Config.GeneralConfig.Permanent_Power_Flag;
            }
            set
            {
                AppGlobal.Config.GeneralConfig.Permanent_Power_Flag = value;
                RaisePropertyChangedEvent(nameof(Config_Permanent_Power_Flag));
            }
        }

        public byte Config_Filter_Flags
        {
            get
            {
                return AppGlobal.Config.GeneralConfig.Filter_Flags;
            }
            set
            {
                AppGlobal.Config.GeneralConfig.Filter_Flags = value;
                RaisePropertyChangedEvent(nameof(Config_Filter_Flags));
            }
        }

        /// <summary>
        /// Electric and Temperature are two views of the same per-channel flag: Temperature is its
        /// negation. Setting either one writes that flag, and ChannelIndex re-raises both.
        /// </summary>
        public bool Electric
        {
            get
            {
                if (ChannelIndex == -1) return false;
                else return AppGlobal.Config.GetElectric_Config((byte)ChannelIndex);
            }
            set
            {
                if (ChannelIndex == -1) return;
                AppGlobal.Config.SetElectric_Config((byte)ChannelIndex, value);
                RaisePropertyChangedEvent(nameof(Electric));
            }
        }

        public bool Temperature
        {
            get
            {
                if (ChannelIndex == -1) return false;
                else return !AppGlobal.Config.GetElectric_Config((byte)ChannelIndex);
            }
            set
            {
                if (ChannelIndex == -1) return;
                AppGlobal.Config.SetElectric_Config((byte)ChannelIndex, !value);
                RaisePropertyChangedEvent(nameof(Temperature));
            }
        }

        /// <summary>
        /// IsR400 is the negation of the resistance flag and IsR4K is the flag itself, so setting
        /// either one writes the same stored value.
        /// </summary>
        public bool IsR400
        {
            get
            {
                if (ChannelIndex == -1) return false;
                else return !AppGlobal.Config.GetResistence_Config((byte)ChannelIndex);
            }
            set
            {
                if (ChannelIndex == -1) return;
                AppGlobal.Config.SetResistence_Config((byte)ChannelIndex, !value);
                RaisePropertyChangedEvent(nameof(IsR400));
            }
        }

        public bool IsR4K
        {
            get
            {
                if (ChannelIndex == -1) return false;
                else return AppGlobal.Config.GetResistence_Config((byte)ChannelIndex);
            }
            set
            {
                if (ChannelIndex == -1) return;
                AppGlobal.Config.SetResistence_Config((byte)ChannelIndex, value);
                RaisePropertyChangedEvent(nameof(IsR4K));
            }
        }

        /// <summary>
        /// Is1mA is the negation of the intensity flag and Is141mA is the flag itself, the same
        /// complementary pairing as the resistance properties.
        /// </summary>
        public bool Is1mA
        {
            get
            {
                if (ChannelIndex == -1) return false;
                else return !AppGlobal.Config.GetIntensity_Config((byte)ChannelIndex);
            }
            set
            {
                if (ChannelIndex == -1) return;
                AppGlobal.Config.SetIntensity_Config((byte)ChannelIndex, !value);
                RaisePropertyChangedEvent(nameof(Is1mA));
            }
        }

        public bool Is141mA
        {
            get
            {
                if (ChannelIndex == -1) return false;
                else return AppGlobal.Config.GetIntensity_Config((byte)ChannelIndex);
            }
            set
            {
                if (ChannelIndex == -1) return;
                AppGlobal.Config.SetIntensity_Config((byte)ChannelIndex, value);
                RaisePropertyChangedEvent(nameof(Is141mA));
            }
        }

        public int Units_Index
        {
            get
            {
                return AppGlobal.Config.GeneralConfig.Units_Flags;
            }
            // The int is cast to byte before storing, so only values 0 to 255 survive unchanged.
            set
            {
                AppGlobal.Config.GeneralConfig.Units_Flags = (byte)value;
                RaisePropertyChangedEvent(nameof(Units_Index));
            }
        }

        /// <summary>
        /// The displayed value is 2 minus the stored Decimales, and the setter applies the same
        /// mapping back. For example, a stored 0 shows as 2, and choosing 0 stores 2.
        /// </summary>
        public byte Config_Decimals
        {
            get
            {
                return (byte)(2 - AppGlobal.Config.GeneralConfig.Decimales);
            }
            set
            {
                AppGlobal.Config.GeneralConfig.Decimales = (short)(2 - value);
                RaisePropertyChangedEvent(nameof(Config_Decimals));
            }
        }

        /// <summary>
        /// Setting true starts a fresh read thread each time. Setting false only clears the
        /// volatile flag: the loop notices at its next while check, leaves, and its finally block
        /// closes the port and the window.
        /// </summary>
        public bool ReadThreadIsOn
        {
            get
            {
                return _ReadThreadIsOn;
            }
            set
            {
                _ReadThreadIsOn = value;
                if (_ReadThreadIsOn)
                {
                    ReadThread = new Thread(new ThreadStart(DoReadThread));
                    ReadThread.Start();
                }
                else
                {
                    //no terminamos explicitamente el thread, sino el propio thread de lectura.
                }
            }
        }
        /// <summary>
        /// Starts true so the read thread fetches the temperature on its very first pass, without
        /// waiting for the first timer tick.
        /// </summary>
        volatile bool IsPendingTemperatureRead = true;


		/// <summary>
		/// Output1 holds the text that Send1Command queues for sending; Input1 receives the trimmed
		/// reply. The 2 and 3 pairs below work the same way with their own commands.
		/// </summary>
		string _Input1;
		public string Input1
		{
			get { return _Input1; }
			set
			{
				_Input1 = value;
				RaisePropertyChangedEvent(nameof(Input1));
			}
		}

		string _Output1;
		public string Output1
		{
			get { return _Output1; }
			set
			{
				_Output1 = value;
				RaisePropertyChangedEvent(nameof(Output1));
			}
		}

		string _Input2;
		public string Input2
		{
			get { return _Input2; }
			set
			{
				_Input2 = value;
				RaisePropertyChangedEvent(nameof(Input2));
			}
		}

		string _Output2;
		public string Output2
		{
			get { return _Output2; }
			set
			{
				_Output2 = value;
				RaisePropertyChangedEvent(nameof(Output2));
			}
		}

		string _Input3;
		public string Input3
		{
			get { return _Input3; }
			set
			{
				_Input3 = value;
				RaisePropertyChangedEvent(nameof(Input3));
			}
		}

		string _Output3;
		public string Output3
		{
			get { return _Output3; }
			set
			{
				_Output3 = value;
				RaisePropertyChangedEvent(nameof(Output3));
			}
		}



        /// <summary>
        /// Fifty slots named S01 to S50. A slot at list index i is addressed on the device as
        /// number i+1.
        /// </summary>
        public ObservableCollection<TestSSpecial> SSpecialList { get; set; }
        /// <summary>
        /// Null until a spreadsheet has been loaded by LoadFileSSensorList; LoadSSensorList loads
        /// it on first use.
        /// </summary>
        public IList<CalnoFenSpecialSensorConfig> SSensorConfigList { get; set; }

        int _SSpecialIndex = -1;

        /// <summary>
        /// Changing the selected slot re-raises every SSpecial_ property, since those getters read
        /// from the selected slot and have no change notifications of their own.
        /// </summary>
        public int SSpecialIndex
        {
            get { return _SSpecialIndex; }
            set
            {
                _SSpecialIndex = value;
                RaisePropertyChangedEvent(nameof(SSpecialIndex));
                Refresh_SSensor_Values();
            }
        }

        int _SSensorConfigIndex = -1;

        public int SSensorConfigIndex
        {
            get { return _SSensorConfigIndex; }
            set
            {
                _SSensorConfigIndex = value;
                RaisePropertyChangedEvent(nameof(SSensorConfigIndex));
            }
        }

        /// <summary>
        /// Each SSpecial_ getter returns an empty or zero value when no slot is selected or the
        /// slot has no config, and otherwise reads the field from the slot's SSpecialConfig.
        /// </summary>
        public string SSpecial_Manufacturer
        {
            get
            {
                if (SSpecialIndex == -1 || SSpecialList[SSpecialIndex].SSpecialConfig == null) return "";
                return SSpecialList[SSpecialIndex].SSpecialConfig.Manufacturer;
            }
        }

        public string SSpecial_DeviceId
        {
            get
            {
                if (SSpecialIndex == -1 || SSpecialList[SSpecialIndex].SSpecialConfig == null) return "";
                return SSpecialList[SSpecialIndex].SSpecialConfig.DeviceId;
            }
        }

        public uint SSpecial_SerialNumber
        {
            get
            {
                if (SSpecialIndex == -1 || SSpecialList[SSpecialIndex].SSpecialConfig == null) return 0;
                return SSpecialList[SSpecialIndex].SSpecialConfig.SerialNumber;
            }
        }
        
        /// <summary>
        /// Stored types are shifted down by one, so a stored 1 maps to index 0. A missing config
        /// gives -1.
        /// </summary>
        public int SSpecial_TypeSPRT
        {
            get
            {
                if (SSpecialIndex == -1 || SSpecialList[SSpecialIndex].SSpecialConfig == null) return -1;
                return SSpecialList[SSpecialIndex].SSpecialConfig.TypeSPRT - 1;
            }
        }

        public float SSpecial_LimitH
        {
            get
            {
                if (SSpecialIndex == -1 || SSpecialList[SSpecialIndex].SSpecialConfig == null) return 0f;
                return SSpecialList[SSpecialIndex].SSpecialConfig.LimitH;
            }
        }

        public float SSpecial_LimitL
        {
            get
            {
                if (SSpecialIndex == -1 || SSpecialList[SSpecialIndex].SSpecialConfig == null) return 0f;
                return SSpecialList[SSpecialIndex].SSpecialConfig.LimitL;
            }
        }

        public float SSpecial_R01
        {
            get
            {
                if (SSpecialIndex == -1 || SSpecialList[SSpecialIndex].SSpecialConfig == null) return 0f;
                return SSpecialList[SSpecialIndex].SSpecialConfig.R01;
            }
        }
      
        public float SSpecial_an
        {
            get
            {
                if (SSpecialIndex == -1 || SSpecialList[SSpecialIndex].SSpecialConfig == null) return 0f;
                return SSpecialList[SSpecialIndex].SSpecialConfig.an;
            }
        }
 
        public float SSpecial_bn
        {
            get
            {
                if (SSpecialIndex == -1 || SSpecialList[SSpecialIndex].SSpecialConfig == null) return 0f;
                return SSpecialList[SSpecialIndex].SSpecialConfig.bn;
            }
        }

        public float SSpecial_ap
        {
            get
            {
                if (SSpecialIndex == -1 || SSpecialList[SSpecialIndex].SSpecialConfig == null) return 0f;
                return SSpecialList[SSpecialIndex].SSpecialConfig.ap;
            }
        }
 
        public float SSpecial_bp
        {
            get
            {
                if (SSpecialIndex == -1 || SSpecialList[SSpecialIndex].SSpecialConfig == null) return 0f;
                return SSpecialList[SSpecialIndex].SSpecialConfig.bp;
            }
        }
   
        public float SSpecial_cp
        {
            get
            {
                if (SSpecialIndex == -1 || SSpecialList[SSpecialIndex].SSpecialConfig == null) return 0f;
                return SSpecialList[SSpecialIndex].SSpecialConfig.cp;
            }
        }
    
        public float SSpecial_dp
        {
            get
            {
                if (SSpecialIndex == -1 || SSpecialList[SSpecialIndex].SSpecialConfig == null) return 0f;
                return SSpecialList[SSpecialIndex].SSpecialConfig.dp;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Builds one TestChannel row per entry of AppGlobal.Config.Channels, each pointing at that
        /// entry as its Canal. Commands are created before the read thread starts. The timer is
        /// created last and flags a temperature read every TemperatureRefreshIntervalSec seconds.
        /// </summary>
        public TestContext(TestWindow window)
        {
            this.window = window;
            Channels = new ObservableCollection<TestChannel>();
            SensorType_Items = new ObservableCollection<RTMSonda>();
            TabIndex = 0;
            // ponemos los 18 canales a false
            int index = 0;
            foreach (RTMChannelConfig cc in AppGlobal.Config.Channels)
            {
                TestChannel ch = new TestChannel();
                ch.IsSelected = false;
                ch.Canal = cc;
                // For these rows, the two low bits of Config are set, and bit 6 is cleared when
                // bit 7 is clear. For example, 0x40 becomes 0x43 and then 0x03, while 0xC0 becomes
                // 0xC3.
                if (index >= 8)// canales del 9 al 18
                {
                    ch.Canal.Config = (byte)(ch.Canal.Config | 3);
                    if ((ch.Canal.Config & 0x80) == 0) ch.Canal.Config = (byte)(ch.Canal.Config & 0xBF);
                }
                ch.Reading = "0.0";
                ch.Units = "";
                ch.Index = index;
                Channels.Add(ch);
                index += 1;
            }

            SSpecialList = new ObservableCollection<TestSSpecial>();
            for (int x = 1; x <= 50; x++)
            {
                TestSSpecial ssp = new TestSSpecial();
                ssp.SSensor = "S" + x.ToString("00");
                SSpecialList.Add(ssp);
            }

            Create_Send1Command();
            Create_Send2Command();
            Create_Send3Command();
            Create_ReadSSpecialCommand();
            Create_WriteSSpecialCommand();
            Create_ReadGlobalConfCommand();
            Create_CaptureCommand();
            Create_LoadConfigCommand();
            Create_SaveConfigCommand();

            ReadThreadIsOn = true;
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, TemperatureRefreshIntervalSec);
            dispatcherTimer.Start();
        }

        /// <summary>
        /// Body of the read thread. It creates the serial object and protocol in AppGlobal, then
        /// loops while ReadThreadIsOn. Each pass handles, in order: a pending temperature read, a
        /// queued ThreadAction, and at most one channel. After channel 17 the counter wraps, which
        /// ends a sweep.
        /// </summary>
        public void DoReadThread()
        {
            // Stored globally so the queued actions and the protocol share this port. The finally
            // block closes it and resets the global to null.
            AppGlobal.sc = new GUI.Controllers.SerialCommunication();
            try
            {
                AppGlobal.ReadAppSerialPortSetup(AppGlobal.sc);
                AppGlobal.sc.open();
                AppGlobal.protocol = new CalnoFenProtocol(AppGlobal.sc, AppGlobal.Timeout, AppGlobal.ReintentosPorTimeout);

                int channel = 0;
                int nextChannel = -1;
                bool resendGeneralConf = true;
                while (ReadThreadIsOn)
                {
                    if (IsPendingTemperatureRead)
                    {
                        // The flag is cleared before the read, so a tick that arrives during the
                        // read queues another one. Any exception from the read is swallowed and
                        // the loop continues.
                        IsPendingTemperatureRead = false;
                        try
                        {
                            string temp;
                            int Result = AppGlobal.protocol.ReadTemperature(out temp);
                            if (Result == 0)
                            {
                                // Strips the leading label and swaps '?' for a degree sign. For
                                // example, "Internal Temperature 23.4 ?C" becomes "23.4 °C".
                                string tref = "Internal Temperature";
                                if (temp != null && temp.StartsWith(tref)) temp = temp.Substring(tref.Length).Trim();
                                temp = temp.Replace('?', '°');
                                // Skipped while the window is closing. Otherwise Invoke blocks
                                // this thread until the UI has stored the value.
                                if (!window.IsClosing) window.Dispatcher.Invoke((Action)(() =>
                                {
                                    InternalTemperature = temp;
                                }));
                            }
                        }
                        catch
                        {
                        }
                    }
                    if (ThreadAction != null) 
                    {
                        resendGeneralConf = true;
                        // The action runs synchronously on this thread, between the temperature
                        // read and the channel read, so it never overlaps other port traffic from
                        // this loop.
                        ThreadAction();
                    }
                    int tabind = TabIndex;
                    // Unselected channels, and every channel while another tab is showing, cost
                    // one loop pass that only advances the counter.
                    if (tabind == 0 && Channels[channel].IsSelected)
                    {
                        decimal lectura;

                        // Rewrites the general configuration to the device when a queued command
                        // has just run, or when the UI has changed it since the last write.
                        // resendGeneralConf starts true, so the first selected channel always
                        // sends it.
                        if (resendGeneralConf || !AppGlobal.Config.GeneralConfig.Equals(AppGlobal.OldConfig.GeneralConfig) )
                        {
                            resendGeneralConf = false;
                            // The snapshot is a clone, so later UI edits to Config change only the
                            // live object and are detected by the Equals comparison on a later
                            // pass.
                            AppGlobal.OldConfig.GeneralConfig = AppGlobal.Config.GeneralConfig.Clone();
                            AppGlobal.protocol.WriteGeneralConf(AppGlobal.Config.GeneralConfig);
                            // Refreshes OldCJManual, then reassigns the same value through
                            // Config_CJManual on the UI thread. That turns CjTextBox black again
                            // and raises the change.
                            OldCJManual = AppGlobal.Config.GeneralConfig.CJManual;
                            if (!window.IsClosing) window.Dispatcher.Invoke((Action)(() =>
                            {
                                Config_CJManual = OldCJManual;
                            }));
                        }
                        
                        string canalsel = Channels[channel].Canal.Canal;
                        RTMChannelConfig chanconf = Channels[channel].Canal;
                        byte conf = chanconf.Config;
                        // A channel whose Sensor is 0 has no sensor chosen and is never queried.
                        if (chanconf.Sensor > 0)
                        {
                            string data;
                            int result = 0;
                            // Integer division. For example, 2500 becomes 25 and 99 becomes 0.
                            int maxTiempo1Lectura = AppGlobal.CalcMaxTiempo1Lectura() / 100;
                            if (channel == nextChannel)
                            {
                                //primera lectura del canal, se envía conf.
                                data = "";
                                nextChannel = getNext(channel);
                                byte[] rxBuffer = null;
                                byte[] cq;
                                var canalnext = Channels[nextChannel].Canal;
                                cq = RTMMetricsBlocks.Leer_and_ConfiguraBlock(canalnext.Canal.ToCharArray(), canalnext.Sensor, canalnext.Config);
                                result = AppGlobal.protocol.SendCmdCQ(cq, out rxBuffer, maxTiempo1Lectura);
                                if (result == 0 && rxBuffer != null)
                                {
                                    AppGlobal.Config.GeneralConfig.ActualizarFlags();
                                    string respuesta = AppGlobal.protocol.ExtractString(rxBuffer, true);
                                    if (respuesta != null && respuesta.Length > 14)
                                    {
                                        lectura = decimal.Parse(respuesta.Substring(6, 8).Trim(), System.Globalization.CultureInfo.InvariantCulture);
                                        data = respuesta;
                                    }
                                }
                            }
                            else
                            {
                                result = AppGlobal.protocol.ReadChanel(canalsel, chanconf.Sensor, conf, out lectura, out data, maxTiempo1Lectura);
                            }

                            if (result == 0)
                            {
                                // The reply is split on spaces. The code uses token 0 as a channel
                                // tag whose text after the first two characters is a 1-based
                                // number, token 1 as the reading, token 2 as the units and token 4
                                // as the info. A reply with too few tokens or an unparsable tag
                                // throws into the empty catch, and that channel is skipped for
                                // this sweep.
                                string[] resppart = data.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);

                                try
                                {
                                    // For example, a first token "AB05" gives 5 - 1 = 4, which
                                    // must equal the channel just queried.
                                    int indCanal = int.Parse(resppart[0].Substring(2)) - 1;
                                    if (indCanal == channel)
                                    {
                                        if (!window.IsClosing) window.Dispatcher.Invoke((Action)(() =>
                                        {
                                            if (tabind == 0)
                                            {
                                                lectura = decimal.Parse(resppart[1], System.Globalization.CultureInfo.InvariantCulture);

                                                var ch = Channels[indCanal];
                                                // All rows read in one sweep get the same ColorIndex
                                                // brush, which flips when the sweep ends.
                                                ch.Color = ReadColors[ColorIndex];
                                                ch.Reading = resppart[1];
                                                // '?' in the units is replaced by a degree sign, the
                                                // same substitution used for the temperature.
                                                ch.Units = (resppart[2] ?? "").Replace('?', '°');
                                                ch.Info = resppart[4];
                                                OnReaded(new ReadEventArgs(ch, indCanal));
                                            }
                                        }));
                                    }
                                    else
                                    {
                                        nextChannel = -1;
                                        channel -= 1; //si no ha leido el que esperaba, tratamos de leer el mismo en la siguiente vuelta.
                                    }
                                }
                                catch {
                                }
                            }
                        }
                    }
                    // The counter runs from 0 to 17. After 17 it wraps to 0, flips ColorIndex and
                    // raises EndRead on this thread. When the mismatch branch has just decremented
                    // channel 0 to -1, this increment brings it back to 0.
                    channel += 1;
                    if (channel >= 18) 
                    {
                        channel = 0;
                        ColorIndex += 1;
                        if (ColorIndex >= NumReadingColors) ColorIndex = 0;
                        OnEndRead(new EventArgs());
                    }
                }
            }
            finally
            {
                if (AppGlobal.sc != null)
                {
                    AppGlobal.sc.close();
                    AppGlobal.sc = null;
                }
                // Closes the window when the loop ends or when the port cannot be opened, and stops
                // the temperature timer with it.
                window.Dispatcher.Invoke((Action)(() =>
                {
                    dispatcherTimer.Stop();
                    window.Close();
                }));
            }
        }

        /// <summary>
        /// Returns the first selected channel after ind, wrapping past 17 to 0 and checking at most
        /// 18 positions. For example, with ind 17 and only channel 0 selected, it returns 0. If no
        /// channel is selected, 18 steps bring ind back to its starting value, which is returned.
        /// If only ind itself is selected, it is found on the eighteenth step.
        /// </summary>
        public int getNext(int ind)
        {
            int lv = 18;
            do
            {
                ind += 1;
                if (ind >= 18) ind = 0;
                if (Channels[ind].IsSelected) return ind;
                lv -= 1;
            } while (lv > 0);
            return ind;
        }

        /// <summary>
        /// Runs on the UI thread and only raises the flag, so the serial port is touched solely by
        /// the read thread.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            IsPendingTemperatureRead = true;
        }

        /// <summary>
        /// The first call asks for a spreadsheet. If the user cancels, or loading fails, the list
        /// stays null and no selection window opens. On OK with a row chosen, the chosen config is
        /// attached to the current slot.
        /// </summary>
        public void LoadSSensorList()
        {
            if (SSensorConfigList == null)
            {
                LoadFileSSensorList();
            }
            if (SSensorConfigList != null)
            {
                SelectSSpecialWindow win = new SelectSSpecialWindow(this);
                if (win.ShowDialog().GetValueOrDefault() && SSensorConfigIndex != -1)
                {
                    TestSSpecial mysp = SSpecialList[SSpecialIndex];
                    CalnoFenSpecialSensorConfig sp = SSensorConfigList[SSensorConfigIndex];
                    mysp.SSpecialConfig = sp;
                }
            }
        }

        /// <summary>
        /// Uses the Windows Forms file dialog. Any exception, including one from parsing the file,
        /// ends up in MsgError. The list is replaced only when a file is picked.
        /// </summary>
        private void LoadFileSSensorList()
        {
            MsgError = "";
            try
            {
                System.Windows.Forms.OpenFileDialog fd = new System.Windows.Forms.OpenFileDialog();
                fd.DefaultExt = "xlsx";
                fd.Filter = "Excel Special Sensor files (*.xlsx)|*.xlsx|All files (*.*)|*.*";

                if (fd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string filename = fd.FileName;
                    SSensorConfigList = ManagerExcelFile.LoadFileSSensorList(filename);
                }
            }
            catch (Exception ex)
            {
                MsgError = ex.Message;
            }
        }

        /// <summary>
        /// The SSpecial_ properties are computed from the selected slot, so they need explicit
        /// notifications whenever that slot or its config changes. This method is also called from
        /// the read thread after a slot read.
        /// </summary>
        private void Refresh_SSensor_Values()
        {
            RaisePropertyChangedEvent(nameof(SSpecial_Manufacturer));
            RaisePropertyChangedEvent(nameof(SSpecial_DeviceId));
            RaisePropertyChangedEvent(nameof(SSpecial_SerialNumber));
            RaisePropertyChangedEvent(nameof(SSpecial_TypeSPRT));
            RaisePropertyChangedEvent(nameof(SSpecial_LimitH));
            RaisePropertyChangedEvent(nameof(SSpecial_LimitL));
            RaisePropertyChangedEvent(nameof(SSpecial_R01));
            RaisePropertyChangedEvent(nameof(SSpecial_an));
            RaisePropertyChangedEvent(nameof(SSpecial_bn));
            RaisePropertyChangedEvent(nameof(SSpecial_ap));
            RaisePropertyChangedEvent(nameof(SSpecial_bp));
            RaisePropertyChangedEvent(nameof(SSpecial_cp));
            RaisePropertyChangedEvent(nameof(SSpecial_dp));
        }

        /// <summary>
        /// Re-raises the general-config properties after AppGlobal.Config.GeneralConfig has been
        /// replaced by a device read.
        /// </summary>
        private void Refresh_Sample_Values()
        {
            RaisePropertyChangedEvent(nameof(Units_Index));
            RaisePropertyChangedEvent(nameof(Config_Filter_Flags));
            RaisePropertyChangedEvent(nameof(Config_Decimals));
            RaisePropertyChangedEvent(nameof(Config_CJ));
            RaisePropertyChangedEvent(nameof(Config_CJManual));
            RaisePropertyChangedEvent(nameof(Config_Wire_Config));
            RaisePropertyChangedEvent(nameof(Config_Isolated_TC_Flag));
            RaisePropertyChangedEvent(nameof(Config_Permanent_Power_Flag));
        }

        #endregion

        #region Commands

        /// <summary>
        /// Volatile, so the read loop sees a false written from the UI thread.
        /// </summary>
        private volatile bool _ReadThreadIsOn = false;

        public ICommand Send1Command { get; internal set; }

        private void Create_Send1Command()
        {
            Send1Command = new DelegateCommand(Execute_Send1Command, CanExecute_Send1Command);
        }

        private bool CanExecute_Send1Command(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Nothing is sent here. The message gets a trailing carriage return if missing (for
        /// example, "ABC" becomes "ABC\r"), and a closure is queued that the read thread runs on
        /// its next pass. An empty Output1 queues nothing. The reply goes to Input1 on the UI
        /// thread, while an error code is turned into text through MsgError, which dispatches
        /// itself.
        /// </summary>
        private void Execute_Send1Command(object parameter)
        {
            string respuesta;
            MsgError = "";
            string msg = Output1;
            if (!string.IsNullOrEmpty(msg))
            {
                if (!msg.EndsWith("\r")) msg += "\r";
                ThreadAction = () => {
                    int res = AppGlobal.protocol.SendToCom('1', msg, out respuesta);
                    if (res == 0)
                    {
                        window.Dispatcher.Invoke((Action)(() =>
                        {
                            Input1 = (respuesta ?? "").Trim();
                        }));

                    }
                    else
                    {
                        MsgError = CalnoFenErrorCodes.GetErrorMsg(res);
                    }

                    ThreadAction = null;
                };
            }
        }


        public ICommand Send2Command { get; internal set; }

        private void Create_Send2Command()
        {
            Send2Command = new DelegateCommand(Execute_Send2Command, CanExecute_Send2Command);
        }

        private bool CanExecute_Send2Command(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Same queued pattern as Execute_Send1Command, for Output2, Input2 and port character '2'.
        /// </summary>
        private void Execute_Send2Command(object parameter)
        {
            string respuesta;
            MsgError = "";
            string msg = Output2;
            if (!string.IsNullOrEmpty(msg))
            {
                if (!msg.EndsWith("\r")) msg += "\r";
                ThreadAction = () => {
                    int res = AppGlobal.protocol.SendToCom('2', msg, out respuesta);
                    if (res == 0)
                    {
                        window.Dispatcher.Invoke((Action)(() =>
                        {
                            Input2 = (respuesta ?? "").Trim();
                        }));

                    }
                    else
                    {
                        MsgError = CalnoFenErrorCodes.GetErrorMsg(res);
                    }
                    ThreadAction = null;
                };
            }
        }

        public ICommand Send3Command { get; internal set; }

        private void Create_Send3Command()
        {
            Send3Command = new DelegateCommand(Execute_Send3Command, CanExecute_Send3Command);
        }

        private bool CanExecute_Send3Command(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Same queued pattern as Execute_Send1Command, for Output3, Input3 and port character '3'.
        /// </summary>
        private void Execute_Send3Command(object parameter)
        {
            string respuesta;
            MsgError = "";
            string msg = Output3;
            if (!string.IsNullOrEmpty(msg))
            {
                if (!msg.EndsWith("\r")) msg += "\r";

                ThreadAction = () => {
                    int res = AppGlobal.protocol.SendToCom('3', msg, out respuesta);
                    if (res == 0)
                    {
                        window.Dispatcher.Invoke((Action)(() =>
                        {
                            Input3 = (respuesta ?? "").Trim();
                        }));

                    }
                    else
                    {
                        MsgError = CalnoFenErrorCodes.GetErrorMsg(res);
                    }
                    ThreadAction = null;
                };
            }
        }

        public ICommand ReadSSpecialCommand { get; internal set; }

        private void Create_ReadSSpecialCommand()
        {
            ReadSSpecialCommand = new DelegateCommand(Execute_ReadSSpecialCommand, CanExecute_ReadSSpecialCommand);
        }

        private bool CanExecute_ReadSSpecialCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// The slot index is captured when the command runs, so changing the selection before the
        /// thread gets to it does not redirect the read. Slot index 0 (S01) is requested as device
        /// number 1. The SSpecial_ values are refreshed whether the read succeeded or failed.
        /// </summary>
        private void Execute_ReadSSpecialCommand(object parameter)
        {
            MsgError = "";
            if (SSpecialIndex != -1)
            {
                int index = SSpecialIndex;
                ThreadAction = () =>
                {
                    CalnoFenSpecialSensorConfig spce;
                    int result = AppGlobal.protocol.ReadSpecialSensorConf((byte)(index+1), out spce);
                    if (result == 0) 
                    {
                        window.Dispatcher.Invoke((Action)(() =>
                        {
                            SSpecialList[index].SSpecialConfig = spce;
                        }));
                    }
                    else
                    {
                        MsgError = CalnoFenErrorCodes.GetErrorMsg(result);
                    }
                    Refresh_SSensor_Values();
                    ThreadAction = null;
                };
            }
        }

        public ICommand WriteSSpecialCommand { get; internal set; }
        
        private void Create_WriteSSpecialCommand()
        {
            WriteSSpecialCommand = new DelegateCommand(Execute_WriteSSpecialCommand, CanExecute_WriteSSpecialCommand);
        }

        private bool CanExecute_WriteSSpecialCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Queued only when a slot is selected and already has a config. The closure fetches that
        /// config when it runs, so edits made between the click and the thread's pass are included.
        /// </summary>
        private void Execute_WriteSSpecialCommand(object parameter)
        {
            MsgError = "";
            if (SSpecialIndex != -1 && SSpecialList[SSpecialIndex].SSpecialConfig!=null)
            {
                int index = SSpecialIndex;
                ThreadAction = () =>
                {
                    CalnoFenSpecialSensorConfig ss = SSpecialList[index].SSpecialConfig;
                    int result = AppGlobal.protocol.WriteSpecialSensorConf((byte)(index+1), ss);
                    if (result != 0)
                    {
                        MsgError = CalnoFenErrorCodes.GetErrorMsg(result);
                    }
                    ThreadAction = null;
                };
            }
        }

        public ICommand ReadGlobalConfCommand { get; internal set; }

        private void Create_ReadGlobalConfCommand()
        {
            ReadGlobalConfCommand = new DelegateCommand(Execute_ReadGlobalConfCommand, CanExecute_ReadGlobalConfCommand);
        }

        private bool CanExecute_ReadGlobalConfCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// On success, the device's general configuration replaces the local one on the UI thread
        /// and OldCJManual is reset from it. The read loop set resendGeneralConf before running
        /// this action, so the next selected channel read writes this configuration straight back
        /// to the device.
        /// </summary>
        private void Execute_ReadGlobalConfCommand(object parameter)
        {
            MsgError = "";
            ThreadAction = () =>
            {
                RTMGeneralConfig tgc;
                int result = AppGlobal.protocol.ReadGeneralConf(out tgc);
                if (result == 0)
                {
                    window.Dispatcher.Invoke((Action)(() =>
                    {
                        AppGlobal.Config.GeneralConfig = tgc;
                        OldCJManual = AppGlobal.Config.GeneralConfig.CJManual;
                        Refresh_Sample_Values();
                    }));
                }
                else
                {
                    MsgError = CalnoFenErrorCodes.GetErrorMsg(result);
                }
                ThreadAction = null;
            };
        }

        public ICommand CaptureCommand { get; internal set; }

        private void Create_CaptureCommand()
        {
            CaptureCommand = new DelegateCommand(Execute_CaptureCommand, CanExecute_CaptureCommand);
        }

        private bool CanExecute_CaptureCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Opens a modal window that shares this context. The read thread keeps polling while the
        /// window is open.
        /// </summary>
        private void Execute_CaptureCommand(object parameter)
        {
           CaptureWindow win = new CaptureWindow(this);
           win.ShowDialog();
        }

        #region Load & Save Config Commands

        public ICommand LoadConfigCommand { get; internal set; }

        private void Create_LoadConfigCommand()
        {
            LoadConfigCommand = new DelegateCommand(Execute_LoadConfigCommand, CanExecute_LoadConfigCommand);
        }

        private bool CanExecute_LoadConfigCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Each saved channel is copied field by field onto the existing row at its stored Index.
        /// Rows not in the file keep their current settings. An Index outside the table throws into
        /// MsgError, and rows copied before that point stay changed. The PropertyChanged for
        /// Channels is raised even though the collection instance is the same.
        /// </summary>
        private void Execute_LoadConfigCommand(object parameter)
        {
            MsgError = "";
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.AddExtension = true;
            dlg.DefaultExt = ".cfg";
            if (dlg.ShowDialog().GetValueOrDefault())
            {
                try
                {
                    string filename = dlg.FileName;
                    TestConfig config = TestConfig.LoadConfig(filename);
                    if (config.Channels != null && config.Channels.Count > 0) {
                        foreach (TestChannel sch in config.Channels)
                        {
                            Channels[sch.Index].IsSelected = sch.IsSelected;
                            Channels[sch.Index].Canal.Name      = sch.Canal.Name;
                            Channels[sch.Index].Canal.Canal     = sch.Canal.Canal;
                            Channels[sch.Index].Canal.Sensor    = sch.Canal.Sensor;
                            Channels[sch.Index].Canal.Config    = sch.Canal.Config;
                            Channels[sch.Index].Canal.CJ_Config = sch.Canal.CJ_Config;
                            Channels[sch.Index].Canal.Wire_Config = sch.Canal.Wire_Config;
                            Channels[sch.Index].Canal.Electric_Config = sch.Canal.Electric_Config;
                            Channels[sch.Index].Canal.Intensity_Config = sch.Canal.Intensity_Config;
                            Channels[sch.Index].Canal.Resistence_Config = sch.Canal.Resistence_Config;
                            Channels[sch.Index].Units   = sch.Units;
                            Channels[sch.Index].Info    = sch.Info;
                        }
                    }
                    RaisePropertyChangedEvent(nameof(Channels));
                } 
                catch (Exception ex) 
                {
                    MsgError = ex.Message;
                }
            }
        }

        public ICommand SaveConfigCommand { get; internal set; }

        private void Create_SaveConfigCommand()
        {
            SaveConfigCommand = new DelegateCommand(Execute_SaveConfigCommand, CanExecute_SaveConfigCommand);
        }

        private bool CanExecute_SaveConfigCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Only selected rows are written, each with its Index, so loading the file puts them back
        /// in the same positions and leaves other rows alone.
        /// </summary>
        private void Execute_SaveConfigCommand(object parameter)
        {
            MsgError = "";
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.AddExtension = true;
            dlg.DefaultExt = ".cfg";
            if (dlg.ShowDialog().GetValueOrDefault())
            {
                try
                {
                    string filename = dlg.FileName;
                    var cfg = new TestConfig();
                    cfg.Channels = new List<TestChannel>();
                    if (Channels != null && Channels.Count > 0) { 
                        foreach (TestChannel sch in Channels)
                        {
                            if (sch.IsSelected) cfg.Channels.Add(sch);
                        }
                    }
                    cfg.SaveConfig(filename);
                }
                catch (Exception ex)
                {
                    MsgError = ex.Message;
                }
            }
        }
        
        #endregion
        #endregion

    }
}
