/*
 * Holds one row of a capture: the time the row was created and one nullable reading per channel
 * slot.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using RtmFitter.Tools;

namespace RtmFitter
{
    public class Lecturas: INotifyPropertyChanged
    {
        #region PropertyChangedEventHandler
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChangedEvent(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;

            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region Properties
        public DateTime Hora { get; set; }
        public ObservableCollection<double?> Lectura { get; set; }

        #endregion

        #region Constructor
        public Lecturas()
        {
            Hora = DateTime.Now;
            Lectura = new ObservableCollection<double?>();
            // Every row has exactly 18 slots, all null until a reading arrives, so a null means
            // that channel was not read in this cycle; CaptureContext indexes slots 0 to 17 by
            // channel.
            for (int i = 0; i < 18; i++) Lectura.Add(null);
        }
        #endregion
    }
}
