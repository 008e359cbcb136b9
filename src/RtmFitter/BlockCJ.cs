/*
 * Holds a group of values, some of them brushes, and notifies listeners through
 * INotifyPropertyChanged whenever any of them is assigned, so WPF bindings can refresh. Each
 * setter stores its value and then raises PropertyChanged with a name taken from the setter's own
 * method name. There is no validation and no link between the properties.
 */
#region Using Directives

using System.ComponentModel;
using System.Windows.Media;
using System.Reflection;
#endregion

namespace RtmFitter
{
    public class BlockCJ : INotifyPropertyChanged
    {
        /// <summary>Occurs when a property value changes.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raises a PropertyChanged event.</summary>
        /// <param name="propertyName">The name of the property that has changed.</param>
        protected void RaisePropertyChangedEvent(string propertyName)
        {
            // Copying the delegate to a local means a handler removed on another thread between
            // the null check and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool _IsOn;
        public bool IsOn
        {
            get { return _IsOn; }
            set
            {
                _IsOn = value;
                // The compiler names this setter set_IsOn. Substring(4) strips the four-character
                // set_ prefix so the event carries IsOn, the name bindings listen for. Every
                // assignment raises the event, even when the value is unchanged.
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        private int _NumTC;
        public int NumTC
        {
            get { return _NumTC; }
            set
            {
                _NumTC = value;
                // The same prefix stripping yields NumTC, so renaming a property keeps its event
                // name in step.
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        private decimal _Reading;
        public decimal Reading
        {
            get { return _Reading; }
            set
            {
                _Reading = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// Brush assigned by the caller. It stays null until set, and the class never derives it
        /// from Reading.
        /// </summary>
        private SolidColorBrush _ReadingColor;
        public SolidColorBrush ReadingColor
        {
            get { return _ReadingColor; }
            set
            {
                _ReadingColor = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        private string _Unit;
        public string Unit
        {
            get { return _Unit; }
            set
            {
                _Unit = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        private string _CJ;
        public string CJ
        {
            get { return _CJ; }
            set
            {
                _CJ = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        /// <summary>
        /// Stored exactly as given, with no range check, so negative values are kept too.
        /// </summary>
        private decimal _Offset;
        public decimal Offset
        {
            get { return _Offset; }
            set
            {
                _Offset = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        private SolidColorBrush _OffsetColor;
        public SolidColorBrush OffsetColor
        {
            get { return _OffsetColor; }
            set
            {
                _OffsetColor = value;
                RaisePropertyChangedEvent(MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }
    }
}
