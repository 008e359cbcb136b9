/*
 * Holds application-wide state in static members: the probe catalogue loaded from Sondas.xml, the
 * current and previous configurations, and the serial settings and retry count. The static
 * constructor picks the data folder, preferring the deployment data directory and falling back to
 * the assembly's folder. It loads the catalogue there and seeds channel sensors and group indexes.
 * Serial port settings move between appSettings and a SerialPort through the read/write setup
 * pair, which use the same keys and spellings, so a saved setup reads back unchanged. The other
 * read/write pairs serialize parts of the configuration as XML files beside Sondas.xml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using System.Configuration;
using System.Deployment.Application;
using GUI.Controllers;
using RtmFitter.CalnoFen;

namespace RtmFitter
{
    public static class AppGlobal
    {
        public const int TIME_ADCONVERTER = 700;
        public const int TIME_MARGEN = 300;

        /// <summary>
        /// Keys under appSettings; ReadAppSerialPortSetup and WriteAppSerialPortSetup share these
        /// names, so both must stay in step.
        /// </summary>
        public const string APP_SERIALPORT_NAME = "SerialPort_Name";
        public const string APP_SERIALPORT_BAUD = "SerialPort_Baud";
        public const string APP_SERIALPORT_PARITY = "SerialPort_Parity";
        public const string APP_SERIALPORT_DATABITS = "SerialPort_DataBits";
        public const string APP_SERIALPORT_STOPBITS = "SerialPort_StopBits";
        public const string APP_SERIALPORT_TIMEOUT = "SerialPort_Timeout";
        public const string APP_SERIALPORT_NUMRETRY = "SerialPort_NumRetry";

        /// <summary>
        /// Used when a setting is missing or fails to parse.
        /// </summary>
        public const string APP_SERIALPORT_NAME_DEFAULT = "COM1";
        public const int APP_SERIALPORT_BAUD_DEFAULT = 9600;
        public const Parity APP_SERIALPORT_PARITY_DEFAULT = Parity.None;
        public const int APP_SERIALPORT_DATABITS_DEFAULT = 8;
        public const StopBits APP_SERIALPORT_STOPBITS_DEFAULT = StopBits.One;

        /// <summary>
        /// Field initializers run before the static constructor body, so Config already exists when
        /// the constructor writes to its channels.
        /// </summary>
        private static CalnoFenConfig _Config = new CalnoFenConfig();

        /// <summary>
        /// Previous configuration; here only the ConfORelease.xml pair reads or writes its
        /// GeneralConfig.
        /// </summary>
        private static CalnoFenConfig _OldConfig = new CalnoFenConfig();

        public static RTMSondas Sondas { get; set; }
        public static CalnoFenConfig Config { get { return _Config; } set { _Config = value; } }
        public static CalnoFenConfig OldConfig { get { return _OldConfig; } set { _OldConfig = value; } }
        public static SerialCommunication sc { get; set; }
        public static CalnoFenProtocol protocol { get; set; }
        /// <summary>
        /// Filled by ReadAppSerialPortSetup from appSettings or the protocol defaults, and saved by
        /// WriteAppSerialPortSetup.
        /// </summary>
        public static int Timeout { get; set; }
        public static int ReintentosPorTimeout { get; set; }

        /// <summary>
        /// The folder Sondas.xml was loaded from; the saved settings files are kept beside it.
        /// </summary>
        static string Folder;


        static AppGlobal()
        {
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            // Any exception here, whether there is no deployment or no Sondas.xml in its data
            // directory, switches to the assembly's folder; if loading fails there too, the
            // exception escapes the static constructor and every later use of AppGlobal throws
            // TypeInitializationException.
            try
            {
                Folder = DeploymentDataDirectory();
                AppGlobal.LoadSondas(Folder + @"\Sondas.xml");
            }
            catch 
            {
                Folder = Path.GetDirectoryName(assemblyPath);
                AppGlobal.LoadSondas(Folder + @"\Sondas.xml");
            }
            

            // Channels 0–7 get sensor 4 and channels 8–17 get sensor 6, so Config.Channels must
            // hold at least 18 entries.
            for (int n = 0; n < 18; n++)
            {
                if (n < 8)
                {
                    Config.Channels[n].Sensor = 4; 
                }
                else
                {
                    Config.Channels[n].Sensor = 6; 
                }
            }

            // Sets group indexes for tabs 0, 1 and 2 to 0, 1 and 1.
            Config.SetGroupIndex(0, 0);
            Config.SetGroupIndex(1, 1);
            Config.SetGroupIndex(2, 1);

        }

        /// <summary>
        /// Kept apart from the static constructor: a runtime without ApplicationDeployment then
        /// fails only this call, inside the constructor's try, and the fallback runs.
        /// </summary>
        static string DeploymentDataDirectory()
        {
            return ApplicationDeployment.CurrentDeployment.DataDirectory;
        }

        public static void ReadAppSerialPortSetup(SerialCommunication sc)
        {
            string portName = ConfigurationManager.AppSettings[APP_SERIALPORT_NAME];
            string baudRate = ConfigurationManager.AppSettings[APP_SERIALPORT_BAUD];
            string parity = ConfigurationManager.AppSettings[APP_SERIALPORT_PARITY];
            string databits = ConfigurationManager.AppSettings[APP_SERIALPORT_DATABITS];
            string stopbits = ConfigurationManager.AppSettings[APP_SERIALPORT_STOPBITS];
            string timeout = ConfigurationManager.AppSettings[APP_SERIALPORT_TIMEOUT];
            string reintentos = ConfigurationManager.AppSettings[APP_SERIALPORT_NUMRETRY];

            // Creates a port only when none exists, so an existing port object is reconfigured in
            // place.
            if (sc.sp == null)
                sc.sp = new SerialPort();

            // A missing or blank name falls back to COM1.
            if (string.IsNullOrWhiteSpace(portName))
                portName = APP_SERIALPORT_NAME_DEFAULT;

            sc.sp.PortName = portName;

            int i;
            if (int.TryParse(baudRate, out i))
                sc.sp.BaudRate = i;
            else
                sc.sp.BaudRate = APP_SERIALPORT_BAUD_DEFAULT;

            // Null becomes empty and falls to the default; ToUpper makes the match
            // case-insensitive, so "Even" as written by WriteAppSerialPortSetup reads back as
            // Parity.Even.
            switch ((parity ?? "").ToUpper())
            {
                case "NONE":
                    sc.sp.Parity = Parity.None;
                    break;
                case "EVEN":
                    sc.sp.Parity = Parity.Even;
                    break;
                case "ODD":
                    sc.sp.Parity = Parity.Odd;
                    break;
                case "MARK":
                    sc.sp.Parity = Parity.Mark;
                    break;
                case "SPACE":
                    sc.sp.Parity = Parity.Space;
                    break;
                default:
                    sc.sp.Parity = APP_SERIALPORT_PARITY_DEFAULT;
                    break;
            }

            int j;
            if (int.TryParse(databits, out j))
                sc.sp.DataBits = j;
            else
                sc.sp.DataBits = APP_SERIALPORT_DATABITS_DEFAULT;

            // Accepts enum names or digits: "1.5" and "OnePointFive" both give OnePointFive;
            // anything else gives One.
            switch ((stopbits ?? "").ToUpper())
            {
                case "NONE":
                case "0":
                    sc.sp.StopBits = StopBits.None;
                    break;
                case "ONE":
                case "1":
                    sc.sp.StopBits = StopBits.One;
                    break;
                case "ONEPOINTFIVE":
                case "1.5":
                    sc.sp.StopBits = StopBits.OnePointFive;
                    break;
                case "TWO":
                case "2":
                    sc.sp.StopBits = StopBits.Two;
                    break;
                default:
                    sc.sp.StopBits = APP_SERIALPORT_STOPBITS_DEFAULT;
                    break;
            }

            int t;
            // Missing or unparsable values take CalnoFenProtocol's defaults; parsed values are not
            // range-checked.
            if (int.TryParse(timeout, out t))
                AppGlobal.Timeout = t;
            else
                AppGlobal.Timeout = CalnoFenProtocol.DefaultTimeout;


            int r;
            if (int.TryParse(reintentos, out r))
                AppGlobal.ReintentosPorTimeout = r;
            else
                AppGlobal.ReintentosPorTimeout = CalnoFenProtocol.DefaultReintentosPorTimeout;
        }


        public static void WriteAppSerialPortSetup(SerialCommunication sc)
        {
            // Grabar parámetros en configurattion
            Configuration cfa = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            KeyValueConfigurationCollection settings = cfa.AppSettings.Settings;

            // Each key is removed before it is added because Add on an existing key appends a
            // comma-separated value instead of replacing it.
            if (settings.AllKeys.Contains(APP_SERIALPORT_NAME)) settings.Remove(APP_SERIALPORT_NAME);
            settings.Add(APP_SERIALPORT_NAME, sc.sp.PortName);

            if (settings.AllKeys.Contains(APP_SERIALPORT_BAUD)) settings.Remove(APP_SERIALPORT_BAUD);
            settings.Add(APP_SERIALPORT_BAUD, sc.sp.BaudRate.ToString());

            if (settings.AllKeys.Contains(APP_SERIALPORT_PARITY)) settings.Remove(APP_SERIALPORT_PARITY);
            settings.Add(APP_SERIALPORT_PARITY, sc.sp.Parity.ToString());

            if (settings.AllKeys.Contains(APP_SERIALPORT_DATABITS)) settings.Remove(APP_SERIALPORT_DATABITS);
            settings.Add(APP_SERIALPORT_DATABITS, sc.sp.DataBits.ToString());

            if (settings.AllKeys.Contains(APP_SERIALPORT_STOPBITS)) settings.Remove(APP_SERIALPORT_STOPBITS);
            settings.Add(APP_SERIALPORT_STOPBITS, sc.sp.StopBits.ToString());

            if (settings.AllKeys.Contains(APP_SERIALPORT_TIMEOUT)) settings.Remove(APP_SERIALPORT_TIMEOUT);
            settings.Add(APP_SERIALPORT_TIMEOUT, AppGlobal.Timeout.ToString());

            if (settings.AllKeys.Contains(APP_SERIALPORT_NUMRETRY)) settings.Remove(APP_SERIALPORT_NUMRETRY);
            settings.Add(APP_SERIALPORT_NUMRETRY, AppGlobal.ReintentosPorTimeout.ToString());


            // Full writes every setting; RefreshSection afterwards makes the next AppSettings read
            // load the saved file rather than cached values.
            cfa.Save(ConfigurationSaveMode.Full);

            System.Threading.Thread.Sleep(100);

            ConfigurationManager.RefreshSection("appSettings");
        }

        public static int CalcTiempo1Lectura()
        {
            return CalcTiempo1Lectura(Config.GeneralConfig.Flags);
        }

        public static int CalcTiempo1Lectura(byte flags)
        {
            // Bits 4–6 of the flags pick one of eight times and other bits are ignored; e.g. flags
            // 0x25 gives (0x25 & 0x70) >> 4 = 2, so 3100.
            switch ((flags & 0x70) >> 4)
            {
                case 0:
                    return 1000;
                case 1:
                    return 1700;
                case 2:
                    return 3100;
                case 3:
                    return 5900;
                case 4:
                    return 1300;
                case 5:
                    return 2300;
                case 6:
                    return 4300;
                case 7:
                    return 8300;
            }

            return 0;
        }

        public static int CalcMaxTiempo1Lectura()
        {
            // 0x70 sets all three selector bits, giving case 7, the largest time in the table,
            // 8300.
            return CalcTiempo1Lectura(0x70);
        }



        public static void ReadConfORelease()
        {
            // ConfORelease.xml feeds the previous configuration, while the two methods below feed
            // the current one; each keeps its old value if the file is absent.
            OldConfig.GeneralConfig = ReadXml("ConfORelease.xml", OldConfig.GeneralConfig);
        }

        public static void ReadConfInitialValues()
        {
            Config.GeneralConfig = ReadXml("ConfInitialValues.xml", Config.GeneralConfig);
        }

        public static void ReadTestConfig()
        {
            Config.Channels = ReadXml("TestConfig.xml", Config.Channels);
        }

        public static void WriteConfORelease()
        {
            WriteXml("ConfORelease.xml", OldConfig.GeneralConfig);
        }

        public static void WriteConfInitialValues()
        {
            WriteXml("ConfInitialValues.xml", Config.GeneralConfig);
        }

        public static void WriteTestConfig()
        {
            WriteXml("TestConfig.xml", Config.Channels);
        }

        public static void WriteConfigWindow()
        {
            ConfigWindow cw = new ConfigWindow();
            cw.TabIndex = Config.TabIndex;
            // Five tabs, matching the five-element arrays in ConfigWindow.
            for (byte tab = 0; tab < 5; tab++)
            {
                cw.GroupIndex[tab] = Config.GetGroupIndex(tab);
                cw.ChannelIndex[tab] = Config.GetChannelIndex(tab);
            }
            WriteXml("ConfigWindow.xml", cw);
        }

        /// <summary>
        /// A missing file returns the value given, so the defaults stay.
        /// </summary>
        static T ReadXml<T>(string fileName, T value)
        {
            string path = Path.Combine(Folder, fileName);
            // Otherwise the deserialized object replaces the value entirely, and a malformed file
            // throws InvalidOperationException from XmlSerializer.
            if (!File.Exists(path))
                return value;

            XmlSerializer xmls = new XmlSerializer(typeof(T));
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                return (T)xmls.Deserialize(fs);
            }
        }

        static void WriteXml(string fileName, object value)
        {
            // Serializes by the runtime type; FileMode.Create replaces any existing file.
            XmlSerializer xmls = new XmlSerializer(value.GetType());
            using (FileStream fs = new FileStream(Path.Combine(Folder, fileName), FileMode.Create))
            {
                xmls.Serialize(fs, value);
            }
        }

        public static void LoadSondas(string fileName)
        {
            XmlSerializer xmls;
            
            xmls = new XmlSerializer(typeof(RTMSondas));
            
            // A missing file throws here, and the static constructor relies on that to try its
            // fallback folder.
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                Sondas = (RTMSondas)xmls.Deserialize(fs);
            };

            if (Sondas != null)
            {
                // Disabled entries are dropped in place; i advances only when an entry is kept,
                // because RemoveAt shifts the next entry into slot i. For [on, off, off, on]: keep
                // at 0, remove twice at 1, keep at 1, ending with two entries.
                if (Sondas.TCList != null)
                {
                    int i = 0;
                    while (i < Sondas.TCList.Count)
                    {
                        if (Sondas.TCList[i].IsEnabled)
                            i++;
                        else
                        {
                            Sondas.TCList.RemoveAt(i);
                        }
                    }
                }

                if (Sondas.RList != null)
                {
                    int i = 0;
                    while (i < Sondas.RList.Count)
                    {
                        if (Sondas.RList[i].IsEnabled)
                            i++;
                        else
                        {
                            Sondas.RList.RemoveAt(i);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The window state kept in AppGlobal.Config, as written to ConfigWindow.xml.
    /// </summary>
    public class ConfigWindow
    {
        public int TabIndex { get; set; }
        /// <summary>
        /// Five slots, one per tab, filled by WriteConfigWindow.
        /// </summary>
        public int[] GroupIndex { get; set; } = new int[5];
        public int[] ChannelIndex { get; set; } = new int[5];
    }
}
