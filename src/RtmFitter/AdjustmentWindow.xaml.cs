/*
 * Code-behind for a window whose data context is an AdjustmentContext built around the window
 * itself. Reading is switched on at construction. Closing is intercepted: while reading is on, the
 * first close request is cancelled, and it turns reading off, stops the context's timer and resets
 * its tab instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;



namespace RtmFitter
{
    /// <summary>
    /// Lógica de interacción para AdjustmentWindow.xaml
    /// </summary>
    public partial class AdjustmentWindow : Window
    {
        /// <summary>
        /// Set only when a close request was cancelled to stop reading; nothing here resets it.
        /// </summary>
        public bool IsClosing = false;


        



        public AdjustmentWindow()
        {

            InitializeComponent();
            // The context must exist before ReadThreadIsOn is set, since that flag lives on it.
            this.DataContext = new AdjustmentContext(this);

            AdjustmentContext context = (AdjustmentContext)this.DataContext;

            context.ReadThreadIsOn = true;

        }




        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            AdjustmentContext context = (AdjustmentContext)this.DataContext;

            // Once reading is off, a later close request goes through untouched.
            if (!context.ReadThreadIsOn)
                return;

            e.Cancel = true;

            IsClosing = true;

            context.ReadThreadIsOn = false;
            context.dispatcherTimer.Stop();
            context.TabIndex = 0;

        }


        private void comboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 3 is the only selection that shows the laboratory box; Hidden keeps its layout
            // space.
            if (comboBox1.SelectedIndex == 3)
                LaboratoryTextBox.Visibility = System.Windows.Visibility.Visible;
            else
                LaboratoryTextBox.Visibility = System.Windows.Visibility.Hidden;

        }



    }
}
