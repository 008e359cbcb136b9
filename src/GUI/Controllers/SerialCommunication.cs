/*
 * Implements a communication channel over a PC serial port: it holds a SerialPort, lets the user
 * edit its settings through the configurator dialog, and opens, closes, writes and reads it.
 * Configuration copies the current settings into the dialog's own port, shows the dialog modally,
 * and on OK copies them back, closing and reopening a port that was open. Each successful write or
 * read passes the bytes as a hex string to the registered write or read listeners. Error
 * notification is handed to the ErrorObserver base class.
 */
using System;
using System.Collections;
using GarnevioBL.Communications;
using GUI.Communications;
using System.Windows.Forms;

namespace GUI.Controllers
{
    [Serializable]
    public class SerialCommunication : GarnevioBL.ErrorObserver,  GarnevioBL.Communications.ICommunication
    {
        /// <summary>
        /// Each list holds ICommListener objects that receive transferred bytes as a dash-separated
        /// hex string, e.g. bytes 0x01 0xFF give "01-FF". Duplicates are kept and notified once per
        /// entry.
        /// </summary>
        private ArrayList readListeners = new ArrayList();
        private ArrayList writeListeners = new ArrayList();
        private ArrayList errorListeners = new ArrayList();
        /// <summary>
        /// One dialog instance is kept and reused; its SerialPort is a separate object that only
        /// carries settings between this class and the form.
        /// </summary>
        private GUISerialCommunicationConfigurator gSC = new GUISerialCommunicationConfigurator();
        /// <summary>
        /// Stays null until the first accepted configuration, so the read and write methods need a
        /// configured port.
        /// </summary>
        public System.IO.Ports.SerialPort sp;

        /// <summary>
        /// Produces e.g. "SP:COM3:9600:8:One:None" from name, baud rate, data bits, stop bits and
        /// parity; with no port it returns an empty string.
        /// </summary>
        public string getConfiguration()
        {
            if (sp != null)
                return "SP:" + sp.PortName + ":" + sp.BaudRate + ":" + sp.DataBits + ":" + sp.StopBits.ToString() + ":" + sp.Parity.ToString();
            else
                return "";
        }

        public void configureComm()
        {
            // Seeding the dialog's copy with the live settings makes the form open on the current
            // values; with no port yet it shows whatever the dialog's copy last held.
            if (sp != null)
            {
                gSC.Sp.PortName = sp.PortName;
                gSC.Sp.BaudRate = sp.BaudRate;
                gSC.Sp.Parity = sp.Parity;
                gSC.Sp.DataBits = sp.DataBits;
                gSC.Sp.StopBits = sp.StopBits;
            }
            if (gSC.ShowDialog() == DialogResult.OK)
            {
                bool fOpen = false;
                // A new PortName cannot be set on an open port, so it is closed first and reopened
                // afterwards only if it was open before.
                if (sp != null && sp.IsOpen)// Close port if I was connected
                {
                    sp.Close();
                    fOpen = true;
                }
                if (sp == null)
                    sp = new System.IO.Ports.SerialPort();
                sp.PortName = gSC.Sp.PortName;
                sp.BaudRate = gSC.Sp.BaudRate;
                sp.Parity = gSC.Sp.Parity;
                sp.DataBits = gSC.Sp.DataBits;
                sp.StopBits = gSC.Sp.StopBits;
                if(fOpen)
                    sp.Open();
            }
        }
        /// <summary>
        /// Same flow as configureComm(), plus the two ref values, which are shown in the dialog and
        /// written back only when it returns OK.
        /// </summary>
        public void configureComm(ref int timeout, ref int numRetry)
        {
            if (sp != null)
            {
                gSC.Sp.PortName = sp.PortName;
                gSC.Sp.BaudRate = sp.BaudRate;
                gSC.Sp.Parity = sp.Parity;
                gSC.Sp.DataBits = sp.DataBits;
                gSC.Sp.StopBits = sp.StopBits;
            }
            gSC.Timeout = timeout;
            gSC.NumRetry = numRetry;

            if (gSC.ShowDialog() == DialogResult.OK)
            {
                bool fOpen = false;
                if (sp != null && sp.IsOpen)// Close port if I was connected
                {
                    sp.Close();
                    fOpen = true;
                }
                if (sp == null)
                    sp = new System.IO.Ports.SerialPort();
                sp.PortName = gSC.Sp.PortName;
                sp.BaudRate = gSC.Sp.BaudRate;
                sp.Parity = gSC.Sp.Parity;
                sp.DataBits = gSC.Sp.DataBits;
                sp.StopBits = gSC.Sp.StopBits;
                timeout = gSC.Timeout;
                numRetry = gSC.NumRetry;
                if (fOpen)
                    sp.Open();
            }
        }

        public bool open()
        {
            if (sp == null)
                return false;
            if (!sp.IsOpen)
            {
                // Any failure to open, such as a missing or busy port, is swallowed; the caller
                // learns the outcome only from the returned IsOpen.
                try
                {
                    sp.Open();
                }
                catch
                {
                }
            }
            return sp.IsOpen;
        }

        public bool close()
        {
            // No port counts as already closed.
            if (sp == null)
                return true;

            sp.Close();
            return !sp.IsOpen;
        }

        public bool writeComm(byte[] data)
        {
            if (sp.IsOpen)
            {
                // Listeners are told only after Write returns; a closed port gives false with no
                // notification.
                sp.Write(data, 0, data.Length);
                foreach (ICommListener listener in writeListeners)
                {
                    listener.notifica(BitConverter.ToString(data));
                }
                return true;
            } //end if
            else
                return false;
        }

        public bool writeString(string txCommand)
        {
            // ASCII encoding turns characters outside 0..127 into '?' before sending.
            byte[] data = System.Text.Encoding.ASCII.GetBytes(txCommand);
            if (sp.IsOpen)
            {
                sp.Write(data, 0, data.Length);
                foreach (ICommListener listener in writeListeners)
                {
                    listener.notifica(BitConverter.ToString(data));
                }
                return true;
            } //end if
            else
                return false;
        }

        public byte[] readComm()
        {
            // Returns only what is already buffered and never waits; null means closed or nothing
            // waiting, never an empty array.
            if (!sp.IsOpen)
                return null;
            int length = sp.BytesToRead;
            if (length == 0)
                return null;
            byte[] data = new byte[length];
            sp.Read(data, 0, length);
            foreach (ICommListener listener in readListeners)
            {
                listener.notifica(BitConverter.ToString(data));
            }
            return data;
        }

        public byte readSingleByte()
        {
            // A closed port yields 0, the same value as a received zero byte; on an open port
            // ReadByte blocks until a byte arrives or the read timeout throws.
            if (!sp.IsOpen)
                return 0;

            int data = sp.ReadByte();
            return (byte)data;
        }

        public int bytesToRead()
        {
            return sp.BytesToRead;
        }

        /// <summary>
        /// A length of 0 means read from offset to the end of data. For example, length 10 with
        /// offset 4 asks for 6 bytes. It waits until all of them have come. Only TimeoutException
        /// becomes false; other exceptions propagate.
        /// </summary>
        public bool readCommMC5(ref byte[] data, int offset, int length = 0)
        {
            try
            {
                if(length==0)
                    length = data.Length - offset;
                // Read can return fewer bytes than asked, so n accumulates until length bytes are
                // in, each Read waiting up to the port's read timeout. Bytes received before a
                // timeout stay in data.
                for (int n = 0; n < length; )
                    n += sp.Read(data, offset + n, length - n);
                foreach (ICommListener listener in readListeners)
                {
                    // Only the requested slice is reported, not the whole buffer.
                    listener.notifica(BitConverter.ToString(data, offset, length));
                }
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        public void addWriteListener(ICommListener listener)
        {
            // Null listeners are ignored here and in addReadListener.
            if (listener!=null)
                writeListeners.Add(listener);
        }

        public void addReadListener(ICommListener listener)
        {
            if (listener != null)
                readListeners.Add(listener);
        }

        public void removeAllListeners()
        {
            // Error listeners are kept; they belong to the base class and are cleared by
            // removeAllErrorListeners.
            readListeners.Clear();
            writeListeners.Clear();
        }

        public String getName()
        {
            return "PC Serial Port";
        }

        public override void notifyListeners(object sender, GarnevioBL.EnumError type, string strError, bool toUser)
        {
          base.notifyListeners(sender, type, strError, toUser);
        }

        public override void addErrorListener(GarnevioBL.IErrorListener listener)
        {
          base.addErrorListener(listener);
        }

        public override void removeAllErrorListeners()
        {
          base.removeAllErrorListeners();
        }

        /// <summary>
        /// Returns the same instance as the public sp field, so it is null before the first
        /// accepted configuration.
        /// </summary>
        public System.IO.Ports.SerialPort getSerialPort()
        {
            return sp;
        }
    }
}
