/*
 * Records a live capture by listening to a TestContext's per-channel read events. It builds one
 * timestamped Lecturas row per read cycle, and at the end of each cycle it plots that row's filled
 * channels against the seconds elapsed since the first row. Readed fills the current row and
 * EndRead closes it, and EndRead sets bFirst so that the next Readed starts a new row. The save
 * command sets bSave, which makes both handlers ignore further events, then writes all rows to an
 * Excel file and closes the window.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Microsoft.Win32;
using RtmFitter.Tools;

namespace RtmFitter
{
    public class CaptureContext : INotifyPropertyChanged
    {
        #region PropertyChangedEventHandler
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChangedEvent(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;

            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region Properties
        public ObservableCollection<Lecturas> Datos { get; set; }

        #endregion

        #region Constructor

        CaptureWindow window;
        TestContext tc;
        public CaptureContext(CaptureWindow window, TestContext tc)
        {
            this.window = window;
            this.tc = tc;

            bFirst = true;
            bIni = true;
            bSave = false;

            Datos = new ObservableCollection<Lecturas>();

            tc.Readed += new TestContext.ReadEventHandler(Tc_Readed);
            tc.EndRead += new TestContext.EndReadEventHandler(Tc_EndRead);

            Create_SaveCaptureCommand();
        }
        #endregion

        /// <summary>
        /// These flags are shared by the two event handlers and the save command: bFirst means the
        /// next read opens a new row, bIni means the first row still has to be seeded from the
        /// channels' current readings, and bSave stops all further recording.
        /// </summary>
        volatile bool bFirst, bIni, bSave;

        public void Tc_EndRead(object sender, EventArgs e)
        {
            bFirst = true;

            if (!bSave)
            {
                // The x value is measured from the first row's time, so rows stamped 10:00:00 and
                // 10:00:05 plot at 5 seconds.
                Lecturas last = Datos[Datos.Count - 1];

                double elapsedSeconds = (last.Hora - Datos[0].Hora).TotalSeconds;

                // j counts only the filled slots, so series follow the order of the filled
                // channels: readings in slots 2 and 5 go to lstPoints[0] and lstPoints[1].
                int j = 0;
                for (int i = 0; i < 18; i++)
                {
                    if (last.Lectura[i].HasValue)
                    {
                        window.lstPoints[j].Add(elapsedSeconds, last.Lectura[i].Value);

                        j++;
                    }
                }

                // Axis rescaling and the redraw run through Invoke on the graph's own thread.
                window.graph.Invoke(new Action(() =>
                {
                    window.graph.AxisChange();
                    window.graph.Refresh();
                }));
            }
        }

        public void Tc_Readed(object sender, ReadEventArgs rea)
        {
            if (!bSave)
            {
                if (bFirst)
                {
                    Datos.Add(new Lecturas());

                    bFirst = false;

                    if (bIni)
                    {
                        // In the first row only, the slots below the incoming index are filled
                        // from the selected channels' current readings, so channels read before
                        // the capture began still appear in that row.
                        Lecturas ultimaLectura = Datos[Datos.Count - 1];

                        for (int i = 0; i < rea.Indice; i++)
                        {
                            if (tc.Channels[i].IsSelected)
                            {
                                ultimaLectura.Lectura[i] = double.Parse(tc.Channels[i].Reading, System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }

                        bIni = false;
                    }
                }

                Lecturas leidos = Datos[Datos.Count - 1];
                // Indices outside 0 to 17 are ignored, which matches the 18 slots in each row.
                if (rea.Indice >= 0 && rea.Indice < 18) leidos.Lectura[rea.Indice] = double.Parse(rea.tc.Reading, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        #region SaveCaptureCommand
        public ICommand SaveCaptureCommand { get; internal set; }

        void Create_SaveCaptureCommand()
        {
            SaveCaptureCommand = new DelegateCommand(Execute_SaveCaptureCommand, CanExecute_SaveCaptureCommand);
        }

        bool CanExecute_SaveCaptureCommand(object parameter)
        {
            return true;
        }

        void Execute_SaveCaptureCommand(object parameter)
        {
            // The flag is set before the dialog opens so the rows stop changing while they are
            // being written.
            bSave = true;

            SaveFileDialog SaveDialog = new SaveFileDialog();
            SaveDialog.AddExtension = true;
            SaveDialog.DefaultExt = ".xlsx";

            if (SaveDialog.ShowDialog() == true)
            {
                string FileName = SaveDialog.FileName;

                ManagerExcelFile.SaveCapture(FileName, Datos, tc.Channels);
            }

            // The window closes whether the dialog was accepted or cancelled.
            window.Close();
        }
        #endregion
    }
}
