/*
 * Formats bytes as uppercase two-digit hex text after a caller-supplied lead.
 */
namespace SOLNOTEC.Support
{
    public static class SOLNOTECDump
    {
        public static string Hex(string lead, string data)
        {
            return Hex(lead, SOLNOTECCopy.StringToBytes(data));
        }
        /// <summary>
        /// Bytes are separated by spaces, with a newline before every 20th byte: {1, 171, 255}
        /// gives lead + "01 AB FF". Null or empty data returns just the lead, and a null lead
        /// counts as empty.
        /// </summary>
        public static string Hex(string lead, byte[] data)
        {
            const string NEW_LINE = "\n";
            const int PER_ROW = 20;
            if (lead == null)
                lead = string.Empty;
            if (data == null || data.Length == 0)
                return lead;
            int rows = (data.Length + PER_ROW - 1) / PER_ROW;
            System.Text.StringBuilder text = new System.Text.StringBuilder(lead.Length + data.Length * 3 + rows * 2);
            text.Append(lead);
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0)
                {
                    if ((i % PER_ROW) == 0)
                        text.Append(NEW_LINE);
                    else
                        text.Append(' ');
                }
                text.Append(data[i].ToString("X2"));
            }
            return text.ToString();
        }
    }
}
