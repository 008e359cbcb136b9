/*
 * Converts a sensor configuration to and from a fixed binary block. The block holds two
 * 8-character ASCII text fields, a 32-bit unsigned serial number, one type byte and nine 32-bit
 * floats, packed back to back in that order with no gaps. ToArray writes this layout and
 * ToSpecialSensorConfig reads it back from any offset, so a change to the field order or sizes
 * must be made in both methods. Numbers use BitConverter, so they are in the host machine's byte
 * order.
 */
using System;

namespace RtmFitter.CalnoFen
{
    [Serializable]
    public class CalnoFenSpecialSensorConfig
    {
        public string Manufacturer { get; set; }
        public string DeviceId { get; set; }
        public UInt32 SerialNumber { get; set; }
        public byte TypeSPRT { get; set; }
        public float LimitH { get; set; }
        public float LimitL { get; set; }
        public float R01 { get; set; }
        public float an { get; set; }
        public float bn { get; set; }
        public float ap { get; set; }
        public float bp { get; set; }
        public float cp { get; set; }
        public float dp { get; set; }

        public byte[] ToArray()
        {
            // The buffer is 64 bytes but the fields fill only 57 (8 + 8 + 4 + 1 + 9 × 4), so bytes
            // 57 to 63 stay zero.
            byte[] data = new byte[64];
            byte[] tmp;
            int offset = 0;

            String str;

            // Conversion de string a array de char
            str = Manufacturer;
            // A null text becomes empty, and surrounding spaces are trimmed before the length is
            // fixed at 8 characters.
            if (str == null) str = "";
            str = str.Trim();
            if (str.Length > 8) str = str.Substring(0, 8);
            // Appending eight spaces guarantees at least 8 characters, so the fixed count of 8 in
            // GetBytes never runs past the string. For example, "ABC" is written as "ABC" followed
            // by five spaces. Characters outside ASCII are encoded as '?'.
            if (str.Length < 8) str += " ".PadRight(8);
            System.Text.Encoding.ASCII.GetBytes(str, 0, 8, data, offset);
            offset += 8;

            // Conversion de string a array de char
            str = DeviceId;
            if (str == null) str = "";
            str = str.Trim();
            if (str.Length > 8) str = str.Substring(0, 8);
            if (str.Length < 8) str += " ".PadRight(8);
            System.Text.Encoding.ASCII.GetBytes(str, 0, 8, data, offset);
            offset += 8;

            // The serial number takes bytes 16 to 19.
            tmp = BitConverter.GetBytes(SerialNumber);
            Array.Copy(tmp, 0, data, offset, 4);
            offset += 4;

            // The single type byte at offset 20 puts the floats that follow at odd offsets.
            data[offset] = TypeSPRT;
            offset++;
            // The nine floats go at offsets 21, 25 and so on up to 53, ending at 57; each takes
            // exactly the 4 bytes BitConverter returns.
            tmp = BitConverter.GetBytes(LimitH);
            Array.Copy(tmp, 0, data, offset, 4);
            offset += 4;
            tmp = BitConverter.GetBytes(LimitL);
            Array.Copy(tmp, 0, data, offset, 4);
            offset += 4;
            tmp = BitConverter.GetBytes(R01);
            Array.Copy(tmp, 0, data, offset, 4);
            offset += 4;
            tmp = BitConverter.GetBytes(an);
            Array.Copy(tmp, 0, data, offset, 4);
            offset += 4;
            tmp = BitConverter.GetBytes(bn);
            Array.Copy(tmp, 0, data, offset, 4);
            offset += 4;
            tmp = BitConverter.GetBytes(ap);
            Array.Copy(tmp, 0, data, offset, 4);
            offset += 4;
            tmp = BitConverter.GetBytes(bp);
            Array.Copy(tmp, 0, data, offset, 4);
            offset += 4;
            tmp = BitConverter.GetBytes(cp);
            Array.Copy(tmp, 0, data, offset, 4);
            offset += 4;
            tmp = BitConverter.GetBytes(dp);
            Array.Copy(tmp, 0, data, offset, 4);
            offset += 4;

            return data;
        }

        /// <summary>
        /// Reads the ToArray layout starting at offset; data must hold at least offset + 57 bytes,
        /// or the reads throw. Because both text fields are trimmed, their padding spaces and any
        /// leading or trailing spaces are lost. So a name written as " AB" reads back as "AB".
        /// </summary>
        public static CalnoFenSpecialSensorConfig ToSpecialSensorConfig(byte[] data, int offset = 0)
        {
            CalnoFenSpecialSensorConfig ssc = new CalnoFenSpecialSensorConfig();

            ssc.Manufacturer = System.Text.Encoding.ASCII.GetString(data, offset, 8).Trim();
            offset += 8;
            ssc.DeviceId = System.Text.Encoding.ASCII.GetString(data, offset, 8).Trim();
            offset += 8;
            ssc.SerialNumber = BitConverter.ToUInt32(data, offset);
            offset += 4;
            ssc.TypeSPRT = data[offset];
            offset++;

            ssc.LimitH = BitConverter.ToSingle(data, offset);
            offset += 4;
            ssc.LimitL = BitConverter.ToSingle(data, offset);
            offset += 4;
            ssc.R01 = BitConverter.ToSingle(data, offset);
            offset += 4;
            ssc.an = BitConverter.ToSingle(data, offset);
            offset += 4;
            ssc.bn = BitConverter.ToSingle(data, offset);
            offset += 4;
            ssc.ap = BitConverter.ToSingle(data, offset);
            offset += 4;
            ssc.bp = BitConverter.ToSingle(data, offset);
            offset += 4;
            ssc.cp = BitConverter.ToSingle(data, offset);
            offset += 4;
            ssc.dp = BitConverter.ToSingle(data, offset);
            offset += 4;

            return ssc;
        }
    }
}
