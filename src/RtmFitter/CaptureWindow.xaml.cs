using System;
using System.Drawing;
using System.Linq;
using System.Windows;
using ZedGraph;
using System.Windows.Forms;

namespace RtmFitter
{
    /// <summary>
    /// Interaction logic for CaptureWindow.xaml
    /// </summary>
    public partial class CaptureWindow : Window
    {
        /// <summary>
        /// One list per selected channel, in channel order; filled elsewhere from device readings.
        /// </summary>
        public PointPairList[] lstPoints;

        /// <summary>
        /// The ten colours repeat so that up to twenty curves get a colour; index i picks the
        /// colour of the i-th curve.
        /// </summary>
        private Color[] listColors = new Color[] { Color.Green, Color.Red, Color.Blue, Color.Orange, Color.Black, Color.Gray, Color.Yellow, Color.YellowGreen, Color.Violet, Color.Turquoise, Color.Green, Color.Red, Color.Blue, Color.Orange, Color.Black, Color.Gray, Color.Yellow, Color.YellowGreen, Color.Violet, Color.Turquoise };

        TestContext tc;
        Timer timer1;


        public CaptureWindow(TestContext tc)
        {
            this.tc = tc;

            this.InitializeComponent();

            int selectedChannels = 0;
            // Channels 1 to 18 map to data grid columns 1 to 18; column 0 is left visible.
            for (int i = 1; i <= 18; i++)
            {
                if (!tc.Channels[i - 1].IsSelected)
                {
                    this.dataGrid.Columns[i].Visibility = Visibility.Collapsed;
                }
                else selectedChannels++;
            }

            this.graph.GraphPane.Title.Text = "Temperature Graph";
            this.graph.GraphPane.XAxis.Title.Text = "Time (s)";
            this.graph.GraphPane.YAxis.Title.Text = "Temperature °C";

            // Curve i is the i-th selected channel, and n is that channel's position.
            lstPoints = new PointPairList[selectedChannels];
            for (int i = 0; i < selectedChannels; i++)
            {
                lstPoints[i] = new PointPairList();
                int n = tc.Channels.Where(c => c.IsSelected).ElementAt(i).Index;
                // With channel 3 unselected, the third curve is named after the next selected
                // channel.
                string name = TestChannel.GetChannelName(n);

                graph.GraphPane.AddCurve(name, lstPoints[i], listColors[i], SymbolType.None);
            }



            // Axis ranges must be recomputed after adding curves, before the first redraw.
            this.graph.AxisChange();
            this.graph.Refresh();

            // The capture context subscribes to the session's read events; Window_Closed removes
            // those handlers.
            this.DataContext = new CaptureContext(this, tc);


            // Runs on the UI thread every 60 000 ms for the life of the window; Window_Closed
            // disposes it.
            timer1 = new System.Windows.Forms.Timer();
            timer1.Tick += new EventHandler(timer1_Tick);
            timer1.Interval = 60000; // 60 seconds
            timer1.Enabled = true;
            timer1.Start();
        }

        // Periodically simulate a key event to keep the computer from entering sleep mode.
        private void timer1_Tick(Object sender, EventArgs e)
        {
            RtmFitter.Tools.PInvoke.keybd_event(RtmFitter.Tools.PInvoke.VK_LSHIFT, 0x45, RtmFitter.Tools.PInvoke.KEYEVENTF_KEYUP, 0);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The handlers must come off the same CaptureContext instance they were added on;
            // otherwise the session keeps calling into a closed window.
            tc.Readed -= ((CaptureContext)this.DataContext).Tc_Readed;
            tc.EndRead -= ((CaptureContext)this.DataContext).Tc_EndRead;
            timer1.Dispose();
        }
    }
}
