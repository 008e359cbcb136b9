/*
 * Window code-behind that creates its own TestContext as the data context. It holds off closing
 * while that context's read thread flag is on, and reloads the special-sensor list on double-click
 * without losing the selected row.
 */
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using RtmFitter.CalnoFen;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using System.Security.Cryptography;

namespace RtmFitter
{
    /// <summary>
    /// Interaction logic for TestWindow.xaml
    /// </summary>

    public partial class TestWindow : Window
    {
        public bool IsClosing = false;
        public TestWindow()
        {
            this.InitializeComponent();

            this.DataContext = new TestContext(this);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // If no read thread is running, the close goes ahead normally.
            if (!((TestContext)this.DataContext).ReadThreadIsOn)
                return;
            // The close is cancelled and ReadThreadIsOn is cleared so the reading loop can stop.
            // IsClosing records that a close was requested, so the window stays open for now.
            e.Cancel = true;
            this.IsClosing = true;
            ((TestContext)this.DataContext).ReadThreadIsOn = false;
        }

        private void SSpecialListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TestContext c = ((TestContext)this.DataContext);

            // -1 means no row is selected, so there is nothing to reload.
            if (c.SSpecialIndex == -1)
                return;

            // The index is saved before LoadSSensorList and written back afterwards, so the same
            // row is selected after the reload.
            int index = c.SSpecialIndex;
            c.LoadSSensorList();

            c.SSpecialIndex = index;
        }
    }
}
