/*
 * Formats a slice of a byte array as a bracketed, comma-separated list of decimal values.
 */
using RtmFitter.CalnoFen;
using System.Text;

namespace RtmFitter.Tools
{
    public static class ByteExt
    {
        public static string ByteArrayToString(this byte[] data, int offset, int len)
        {
            if (data == null)
                return "null";

            StringBuilder sb = new StringBuilder("[");
            // For example, data {5,6,7} with offset 1 and len 2 gives "[6,7]". A len of 0 gives
            // "[]", and null data gives "null".
            if (data.Length > offset && len > 0)
                sb.Append(data[offset]);

            for (int i = offset + 1; i < offset + len; i++)
            {
                sb.Append(',');
                sb.Append(data[i]);
            }

            sb.Append(']');
            return sb.ToString();
        }
    }

    

}
