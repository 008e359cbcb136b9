// Stand-in for the RTM measuring device (the real one can't be had here). It answers, on the
// serial port named on its command line, the requests RTMMetricsBlocks builds, keeping the
// device's state in memory. Usage: RtmDevice.exe PORT [NN=value ...], where NN is a channel
// 01..18 and value its simulated input (default 20 + NN).
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;

namespace RtmDevice
{
    class Program
    {
        static SerialPort port;
        static readonly Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
        static byte[] general = { 0, 3, 0, 0, 0, 0 };         // flags, decimals, CJ manual
        static byte[] adjustment = new byte[256];             // 'A'/'a' memory
        static byte[][] special = new byte[51][];             // codes 205..255 (S01..S50 = 206..255), 57 bytes each
        static decimal[] inputs = new decimal[18];
        static int channel = 1;                               // last configured channel
        static byte sensor, config;
        const string Temperature = "23.5";

        static void Main(string[] args)
        {
            for (int i = 0; i < 18; i++) inputs[i] = 21 + i;
            for (int i = 1; i < args.Length; i++)
            {
                string[] kv = args[i].Split('=');
                inputs[int.Parse(kv[0]) - 1] = decimal.Parse(kv[1], CultureInfo.InvariantCulture);
            }
            for (int i = 0; i < special.Length; i++) special[i] = new byte[57];
            // Alpha 1 and beta 0 for R400 (0x18), R4K (0x20) and mV (0x28): B first, then A.
            foreach (int offset in new[] { 0x18, 0x20, 0x28 })
                Array.Copy(BitConverter.GetBytes(1f), 0, adjustment, offset + 4, 4);

            port = new SerialPort(args[0]);
            port.Open();
            while (true)
            {
                if (port.ReadByte() != '#') continue;
                byte cmd = Read(1)[0];
                byte[] b = Read(3);
                byte[] payload = (cmd == 'S' || cmd == 'A') ? new byte[0] : Read(b[2]);
                Answer((char)cmd, b[0], b[1], b[2], payload);
            }
        }

        static byte[] Read(int len)
        {
            byte[] data = new byte[len];
            for (int n = 0; n < len; ) n += port.Read(data, n, len - n);
            return data;
        }

        static void Reply(char cmd, int status, byte[] payload)
        {
            byte[] r = new byte[5 + payload.Length];
            r[0] = (byte)'*';
            r[1] = (byte)cmd;
            r[3] = (byte)status;
            r[4] = (byte)payload.Length;
            Array.Copy(payload, 0, r, 5, payload.Length);
            port.Write(r, 0, r.Length);
        }

        static void Answer(char cmd, byte b2, byte b3, byte b4, byte[] payload)
        {
            switch (cmd)
            {
                case 'G':
                    Reply(cmd, 0, general);
                    break;
                case 'g':
                    Array.Copy(payload, general, 6);
                    Reply(cmd, 0, new byte[0]);
                    break;
                case 'C':
                    int ch;
                    if (!int.TryParse(latin1.GetString(payload, 0, 2), out ch) || ch < 1 || ch > 18)
                    {
                        Reply(cmd, 8, new byte[0]);
                        break;
                    }
                    byte[] before = Reading();
                    channel = ch;
                    sensor = payload[2];
                    config = payload[3];
                    Reply(cmd, 0, new byte[0]);
                    if (b2 == 'Q') Reply(cmd, 0, before);
                    break;
                case 'Q':
                    Reply(cmd, 0, Reading());
                    break;
                case 'X':
                    Reply(cmd, 0, latin1.GetBytes(Info(b2)));
                    break;
                case 'S':
                case 's':
                    if (b2 < 205)
                        Reply(cmd, 16, new byte[0]);
                    else if (cmd == 'S')
                        Reply(cmd, 0, Slice(special[b2 - 205], b3, b4));
                    else
                    {
                        Array.Copy(payload, 0, special[b2 - 205], b3, b4);
                        Reply(cmd, 0, new byte[0]);
                    }
                    break;
                case 'A':
                    Reply(cmd, 0, Slice(adjustment, b3, b4));
                    break;
                case 'a':
                    Array.Copy(payload, 0, adjustment, b3, b4);
                    Reply(cmd, 0, new byte[0]);
                    break;
                case '1':
                case '2':
                case '3':
                    // The external port echoes what it was sent.
                    Reply(cmd, 0, payload);
                    break;
                default:
                    Reply(cmd, 4, new byte[0]);
                    break;
            }
        }

        static byte[] Slice(byte[] data, int offset, int len)
        {
            byte[] r = new byte[len];
            Array.Copy(data, offset, r, 0, len);
            return r;
        }

        static string Info(byte n)
        {
            switch ((char)n)
            {
                case '0': return "RTM device stand-in";
                case '1': return "S/N: " + BitConverter.ToUInt32(adjustment, 0xC0);
                case '2': return "S/N Multi Bank: 0";
                case '3': return "Firmware 1.0";
                case '4': return "Internal Temperature " + Temperature + " " + Unit(false);
            }
            return "";
        }

        // Electrical readings are in mV (TC1-TC8) or Ohm; otherwise the general flags' unit.
        static string Unit(bool electric)
        {
            if (electric) return channel <= 8 ? "mV" : "Ohm";
            return new[] { "\u00b0C", "K", "\u00b0F", "R" }[general[0] & 3];
        }

        // "CHnn", two spaces, the value right-aligned in 8 characters, unit, sensor and CJ.
        static byte[] Reading()
        {
            string value = inputs[channel - 1].ToString("0.000", CultureInfo.InvariantCulture);
            return latin1.GetBytes(string.Format("CH{0:00}  {1,8} {2} S{3} {4}", channel, value, Unit((config & 16) != 0), sensor, Temperature));
        }
    }
}
