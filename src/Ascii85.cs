using System;
using System.IO;

/// <summary>Base85 serializer.</summary>
internal static class Ascii85
{

    #region Fields

    private static readonly uint[] powers = new uint[] { 85 * 85 * 85 * 85, 85 * 85 * 85, 85 * 85, 85, 1, };
    #endregion

    #region Methods

    public static byte[] DecodeAscii85(string value)
    {
        if (value == null)
        {
            throw new Exception();
        }
        using (MemoryStream ms = new MemoryStream((value.Length * 4) / 5))
        {
            int i;
            uint data;
            i = 0;
            data = 0;
            foreach (char c in value)
            {
                if (c == 'z' && i == 0)
                {
                    Ascii85.WriteBlock(ms, data, 0);
                    continue;
                }
                if (c < '!' || c > 'u')
                {
                    throw new Exception();
                }
                data = checked(data + (uint)powers[i] * (uint)(c - '!'));
                i++;
                if (i == 5)
                {
                    Ascii85.WriteBlock(ms, data, 0);
                    i = 0;
                    data = 0;
                }
            }
            if (i == 1)
            {
                throw new Exception();
            }
            if (i > 1)
            {
                for (int j = i; j < 5; j++)
                {
                    data = checked(data + 84 * powers[j]);
                }
                Ascii85.WriteBlock(ms, data, 5 - i);
            }
            return ms.ToArray();
        }
    }
    private static void WriteBlock(Stream stream, uint data, int zeroBytes)
    {

        stream.WriteByte((byte)(data >> 24));
        if (zeroBytes == 3)
        {
            return;
        }
        stream.WriteByte((byte)((data >> 16) & 0xFF));
        if (zeroBytes == 2)
        {
            return;
        }
        stream.WriteByte((byte)((data >> 8) & 0xFF));
        if (zeroBytes == 1)
        {
            return;
        }
        stream.WriteByte((byte)(data & 0xFF));
        
    }
    #endregion
}
