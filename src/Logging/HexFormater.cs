#region using

using System;
using System.Collections;
using System.Text;

#endregion

namespace ElveRo.CALLAREL.Utils.Logging
{
    /// <summary>
    /// A simple class to help with hex data formating. Initialize
    /// one with your hex data and use .NET string formating to display it eg:
    /// "Here's my hex data: {0} or by calling .Format()".
    /// </summary>
    public class HexFormater
    {
        private readonly byte[] hexData;

        /// <summary>
        /// Create a hex data formater based on a subset of a data array.
        /// </summary>
        /// <param name="b">the data array</param>
        /// <param name="size">the number of elements of .</param>
        public HexFormater(byte[] b, int size)
        {
            // Copies the first size bytes, so later changes to b do not show in the output; size
            // larger than b.Length makes Array.Copy throw.
            hexData = new byte[size];
            Array.Copy(b, 0, hexData, 0, size);
        }

        /// <summary>
        /// Create a hex data formater based on an array list.
        /// </summary>
        /// <param name="b">the array list</param>
        public HexFormater(ArrayList b)
        {
            // A null list leaves hexData null, and ToString then returns "null".
            if (b == null) return;
            hexData = new byte[b.Count];
            // The list items must be bytes, since Array.Copy cannot convert other boxed types into
            // a byte array.
            Array.Copy(b.ToArray(), 0, hexData, 0, b.Count);
        }

        /// <summary>
        /// Create a hex data formater based on a data array.
        /// </summary>
        /// <param name="b">the data array.</param>
        public HexFormater(byte[] b)
        {
            // The array is kept, not copied, so later changes to it show in the output.
            hexData = b;
        }

        /// <summary>
        /// Format the data.
        /// </summary>
        public override string ToString()
        {
            if (hexData == null) return "null";
            int i;
            // Output is sixteen bytes per line; for example 35 bytes give two full lines and a
            // last line of 3 bytes.
            int blocks = hexData.Length / 16;
            int modBlock = hexData.Length % 16;

            var buffer = new StringBuilder(80);
            for (i = 0; i < blocks; i++)
            {
                buffer.Append(BitConverter.ToString(hexData, i * 16, 16));
                buffer.Append("\r\n");
            }
            // Without a remainder there is no extra line, so a multiple of sixteen ends with a
            // trailing line break and an empty array gives an empty string.
            if (modBlock != 0)
            {
                buffer.Append(BitConverter.ToString(hexData, i * 16, modBlock));
            }

            return buffer.ToString();
        }
    }
}
