/*
 * Holds the test channel list, which is saved to and loaded from an XML file with XmlSerializer.
 * It also defines the bindable per-channel and special-sensor items. Each of their property
 * setters raises PropertyChanged, with the property name taken from the setter's own method name.
 * ReadEventArgs pairs a channel with its position.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using System.IO.Ports;
using System.Reflection;
using System.Windows.Threading;

namespace RtmFitter
{
    [Serializable]
    public class TestConfig
    {
        public List<TestChannel> Channels { get; set; }

        /// <summary>
        /// StreamWriter overwrites any existing file. Only public read/write properties are
        /// written, so the brush marked XmlIgnore is not stored and is null after loading.
        /// </summary>
        public void SaveConfig(string filename)
        {
            XmlSerializer xs = new XmlSerializer(typeof(TestConfig));
            using (TextWriter writer = new StreamWriter(filename))
            {
                xs.Serialize(writer, this);
            }
        }

        /// <summary>
        /// Nothing is caught here, so a missing file or malformed XML surfaces as an exception to
        /// the caller.
        /// </summary>
        public static TestConfig LoadConfig(string filename)
        {
            TestConfig c = null;

            XmlSerializer xs = new XmlSerializer(typeof(TestConfig));
            using (TextReader reader = new StreamReader(filename))
            {
                c = (TestConfig)xs.Deserialize(reader);
            }

            return c;
        }
    }

    [Serializable]
    public class TestChannel : INotifyPropertyChanged
    {
        private bool _IsSelected;
        private CalnoFen.RTMChannelConfig _Canal;
        private string _Reading;
        private System.Windows.Media.SolidColorBrush _Color;
        private string _Units;
        private string _Info;

        /// <summary>
        /// The field: target applies NonSerialized to the event's backing field, so subscribers are
        /// not dragged into binary serialization of the channel.
        /// </summary>
        [field: NonSerialized()]
        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChangedEvent(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public bool IsSelected
        {
            get { return _IsSelected; }
            // Inside a setter, GetCurrentMethod().Name is "set_IsSelected", and Substring(4)
            // strips "set_" to give "IsSelected". The notification always matches the property's
            // own name. It is raised even when the new value equals the old one.
            set { _IsSelected = value; RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4)); }
        }

        public CalnoFen.RTMChannelConfig Canal
        {
            get { return _Canal; }
            set
            {
                _Canal = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        public string Reading
        {
            get { return _Reading; }
            set
            {
                _Reading = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// Excluded from the XML file, so the colour must be reassigned after LoadConfig.
        /// </summary>
        [XmlIgnore]
        public System.Windows.Media.SolidColorBrush Color
        {
            get { return _Color; }
            set
            {
                _Color = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        public string Units
        {
            get { return _Units; }
            set
            {
                _Units = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        public string Info
        {
            get { return _Info; }
            set
            {
                _Info = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        public int Index { get; set; }

        /// <summary>
        /// Maps a flat channel index to its label. Indexes 0 to 7 give TC1 to TC8, and 8 to 15 give
        /// R1 to R8. Anything from 16 up gives PRT1, PRT2, and so on. For example, i=10 gives "R3"
        /// and i=17 gives "PRT2".
        /// </summary>
        public static string GetChannelName(int i)
        {
            if (i < 8)
                return "TC" + (i + 1).ToString();
            else if (i < 16 )
                return "R" + (i - 7).ToString();
            else
                return "PRT" + (i - 15).ToString();
        }
    }

    public class TestSSpecial : INotifyPropertyChanged
    {
        private string _SSensor;
        private CalnoFen.CalnoFenSpecialSensorConfig _SSpecialConfig;

        [field: NonSerialized()]
        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChangedEvent(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        
        public string SSensor
        {
            get { return _SSensor; }
            // Uses the same setter-name trick as TestChannel, giving "SSensor".
            set { _SSensor = value; RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4)); }
        }

        public CalnoFen.CalnoFenSpecialSensorConfig SSpecialConfig
        {
            get { return _SSpecialConfig; }
            set
            {
                _SSpecialConfig = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }
    }

    public class ReadEventArgs : EventArgs
    {

        public TestChannel tc { get; set; }
        public int Indice { get; set; }

        /// <summary>
        /// The index argument is stored in Indice.
        /// </summary>
        public ReadEventArgs(TestChannel tc, int index) 
        {
            this.tc = tc;
            this.Indice = index;
        }
    }
}
