/*
 * Tests of AppGlobal's static settings: the read time taken from flag bits, saving and reloading
 * the serial port setup through the exe configuration, saving and reloading the XML settings
 * files, and loading the probe list. The tests share AppGlobal's static fields, the exe
 * configuration and the files beside the test assembly. A test therefore sees whatever an earlier
 * test left there unless it resets it first, as these tests do before each read-back.
 */
using System.IO;
using System.IO.Ports;
using System.Linq;
using GUI.Controllers;
using RtmFitter;
using RtmFitter.CalnoFen;
using Xunit;

namespace RtmFitter.Tests
{
    public class AppGlobalTests
    {
        /// <summary>
        /// The tests expect AppGlobal's XML files in this folder. They delete the files here to
        /// force the missing-file path, and they read ConfigWindow.xml back from here.
        /// </summary>
        static string Folder
        {
            get { return Path.GetDirectoryName(typeof(AppGlobal).Assembly.Location); }
        }

        [Fact]
        public void CalcTiempo1Lectura_TakesTheTimeFromFlagBits4To6()
        {
            // These are the expected read times for each value 0..7 of the 3-bit field. For
            // example, field 2 gives the byte (2 << 4) | 0x8F = 0xAF, which must give 3100.
            int[] expected = { 1000, 1700, 3100, 5900, 1300, 2300, 4300, 8300 };
            for (int field = 0; field < 8; field++)
                Assert.Equal(expected[field], AppGlobal.CalcTiempo1Lectura((byte)((field << 4) | 0x8F)));
            // The maximum is the time for field 7, the largest entry in the table.
            Assert.Equal(8300, AppGlobal.CalcMaxTiempo1Lectura());
        }

        [Fact]
        public void SerialPortSetup_RoundTripsThroughTheConfig_AndMissingKeysGiveDefaults()
        {
            SerialCommunication sc = new SerialCommunication();
            // Every setting differs from the defaults asserted at 247, so the round trip can't
            // pass by falling back to defaults. getConfiguration lists port, baud, data bits, stop
            // bits and parity, which is not the constructor's argument order.
            sc.sp = new SerialPort("/dev/ttyUSB_RTM", 19200, Parity.Even, 7, StopBits.Two);
            AppGlobal.Timeout = 40;
            AppGlobal.ReintentosPorTimeout = 5;
            AppGlobal.WriteAppSerialPortSetup(sc);
            Settings.Refresh();
            // Zeroing both values after the write means the asserts at 238-239 pass only if the
            // values came back from the stored configuration.
            AppGlobal.Timeout = 0;
            AppGlobal.ReintentosPorTimeout = 0;

            SerialCommunication read = new SerialCommunication();
            AppGlobal.ReadAppSerialPortSetup(read);
            Assert.Equal("SP:/dev/ttyUSB_RTM:19200:7:Two:Even", read.getConfiguration());
            Assert.Equal(40, AppGlobal.Timeout);
            Assert.Equal(5, AppGlobal.ReintentosPorTimeout);

            // Removing every appSettings key and saving leaves nothing to read. The next read must
            // then yield the defaults: COM1, 9600 baud, 8 data bits, one stop bit, no parity,
            // timeout 25 and 20 retries. The keys are not restored afterwards.
            var cfa = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
            foreach (string key in cfa.AppSettings.Settings.AllKeys)
                cfa.AppSettings.Settings.Remove(key);
            cfa.Save(System.Configuration.ConfigurationSaveMode.Full);
            Settings.Refresh();
            AppGlobal.ReadAppSerialPortSetup(read);
            Assert.Equal("SP:COM1:9600:8:One:None", read.getConfiguration());
            Assert.Equal(25, AppGlobal.Timeout);
            Assert.Equal(20, AppGlobal.ReintentosPorTimeout);
        }

        [Fact]
        public void SavedSettings_AreReadBack_AndMissingFilesKeepTheDefaults()
        {
            // Deleting the files first makes each Read call take its missing-file path. The
            // asserts that follow check that this path keeps the defaults: a default general
            // config and 18 channels, the first with sensor 4 and the last with sensor 6.
            foreach (string f in new[] { "ConfORelease.xml", "ConfInitialValues.xml", "TestConfig.xml" })
                File.Delete(Path.Combine(Folder, f));
            AppGlobal.ReadConfORelease();
            AppGlobal.ReadConfInitialValues();
            AppGlobal.ReadTestConfig();
            Assert.Equal(new RTMGeneralConfig(), AppGlobal.OldConfig.GeneralConfig);
            Assert.Equal(18, AppGlobal.Config.Channels.Length);
            Assert.Equal(4, AppGlobal.Config.Channels[0].Sensor);
            Assert.Equal(6, AppGlobal.Config.Channels[17].Sensor);

            // The values differ from the defaults and from each other, so a read-back can't be
            // mistaken for the defaults or for the other config.
            AppGlobal.OldConfig.GeneralConfig = new RTMGeneralConfig(0x25, -2, 21.5f);
            AppGlobal.Config.GeneralConfig = new RTMGeneralConfig(0x13, 3, 1.25f);
            AppGlobal.Config.Channels[2] = new RTMChannelConfig("03", 9, 0x51) { Name = "TC3" };
            AppGlobal.Config.TabIndex = 2;
            AppGlobal.WriteConfORelease();
            AppGlobal.WriteConfInitialValues();
            AppGlobal.WriteTestConfig();
            // The window file is only checked as text at 287; no read of it is called.
            AppGlobal.WriteConfigWindow();

            // Resetting the in-memory values before reading means the equality asserts below show
            // that the values came from the files.
            AppGlobal.OldConfig.GeneralConfig = new RTMGeneralConfig();
            AppGlobal.Config.GeneralConfig = new RTMGeneralConfig();
            AppGlobal.Config.Channels[2] = new RTMChannelConfig("03", 4, 0);
            AppGlobal.ReadConfORelease();
            AppGlobal.ReadConfInitialValues();
            AppGlobal.ReadTestConfig();

            Assert.Equal(new RTMGeneralConfig(0x25, -2, 21.5f), AppGlobal.OldConfig.GeneralConfig);
            Assert.Equal(new RTMGeneralConfig(0x13, 3, 1.25f), AppGlobal.Config.GeneralConfig);
            // RTMChannelConfig equality ignores Name (see RulesTests), so the name is checked
            // separately on the next line.
            Assert.Equal(new RTMChannelConfig("03", 9, 0x51), AppGlobal.Config.Channels[2]);
            Assert.Equal("TC3", AppGlobal.Config.Channels[2].Name);
            Assert.Equal(18, AppGlobal.Config.Channels.Length);
            string window = File.ReadAllText(Path.Combine(Folder, "ConfigWindow.xml"));
            Assert.Contains("<TabIndex>2</TabIndex>", window);
        }

        [Fact]
        public void LoadSondas_KeepsOnlyEnabledProbes()
        {
            // This is the probe list AppGlobal holds when the test starts: TC codes 1-5 and 7-9.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 7, 8, 9 }, AppGlobal.Sondas.TCList.Select(s => s.RTMCode));
            // LoadSondas replaces the static list that other tests read, so the shipped one is
            // kept here and put back in finally.
            RTMSondas shipped = AppGlobal.Sondas;
            string path = Path.Combine(Path.GetTempPath(), "SondasDisabled.xml");
            // The file holds two probes: code 3 disabled and code 4 enabled. The Single call at
            // 303 fails if the disabled probe was kept or if anything else is in the list.
            File.WriteAllText(path, "<RTMSondas><TCList>"
                + "<RTMSonda><RTMCode>3</RTMCode><Name>J</Name><IsEnabled>false</IsEnabled></RTMSonda>"
                + "<RTMSonda><RTMCode>4</RTMCode><Name>K</Name><IsEnabled>true</IsEnabled></RTMSonda>"
                + "</TCList></RTMSondas>");
            try
            {
                AppGlobal.LoadSondas(path);
                Assert.Equal("K", AppGlobal.Sondas.TCList.Single().Name);
            }
            finally
            {
                AppGlobal.Sondas = shipped;
            }
        }
    }
}
