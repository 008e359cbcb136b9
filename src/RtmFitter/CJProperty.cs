/*
 * Holds one CJ record, with a serial number, an R0 value and two coefficients A and B, numbered by
 * its CJ slot. It notifies bound views when any of these changes. Every setter stores its value
 * and then raises PropertyChanged with its own property name, so list views showing these records
 * refresh when the configuration code renumbers them.
 */
namespace RtmFitter
{
    public class CJProperty : System.ComponentModel.INotifyPropertyChanged
    {
        public CJProperty()
        {
        }

        /// <summary>
        /// Goes through the property setters, so each of the five assignments raises its own
        /// PropertyChanged. No handler can be attached yet while the object is being built.
        /// </summary>
        public CJProperty(int CJNumber, ushort SerialNumber, float R0, float A, float B) : this()
        {
            this.CJNumber = CJNumber;
            this.SerialNumber = SerialNumber;
            this.R0 = R0;
            this.A = A;
            this.B = B;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the delegate first, so a handler removed on another thread between the check and
        /// the call cannot leave a null to invoke.
        /// </summary>
        protected void RaisePropertyChangedEvent(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        int _CJNumber;
        public int CJNumber
        {
            get { return _CJNumber; }
            set
            {
                _CJNumber = value;
                // The setter's method is named set_CJNumber, so dropping its first four characters
                // leaves the property name.
                RaisePropertyChangedEvent(System.Reflection.MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        ushort _SerialNumber;
        public ushort SerialNumber
        {
            get { return _SerialNumber; }
            set
            {
                _SerialNumber = value;
                RaisePropertyChangedEvent(System.Reflection.MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }


        float _R0;
        public float R0
        {
            get { return _R0; }
            set
            {
                _R0 = value;
                RaisePropertyChangedEvent(System.Reflection.MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        float _A;
        public float A
        {
            get { return _A; }
            set
            {
                _A = value;
                RaisePropertyChangedEvent(System.Reflection.MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }

        float _B;
        public float B
        {
            get { return _B; }
            set
            {
                _B = value;
                RaisePropertyChangedEvent(System.Reflection.MethodBase.GetCurrentMethod().Name.Substring(4));
            }
        }
    }
}
