/*
 * Decodes a Base64 string into bytes by walking it in four-character groups, mapping each
 * character to a 6-bit value with DecodeChar and packing each group into three output bytes.
 * Trailing '=' characters decide how many bytes the last group adds. The character matched for
 * value 62 is a static setting shared by every caller, so changing PlusSymbol affects all later
 * decodes.
 */
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;

internal class Base64Decoder
{
    public static byte[] Decode(string encodedStr)
    {
        // A null or empty input yields an empty array rather than an exception.
        int len = (encodedStr == null) ? 0 : encodedStr.Length;
        if (len == 0)
        {
            return new byte[0];
        }
        int padding = 0;
        // Only the last two characters are checked: '=' second from the end means two padding
        // characters, otherwise a final '=' means one.
        if ((len > 2) && (encodedStr[len - 2] == '='))
        {
            padding = 2;
        }
        else if ((len > 1) && (encodedStr[len - 1] == '='))
        {
            padding = 1;
        }
        // Rounds up to whole groups, so lengths 5 and 8 both give 2 groups; the buffer holds three
        // bytes per group minus the padding, so 8 characters ending in '==' give 4 bytes.
        int groupCount = ((len - 1) / 4) + 1;
        byte[] buffer = new byte[(groupCount * 3) - padding];
        for (int i = 0; i < groupCount; i++)
        {
            bool isLast = i == (groupCount - 1);
            bool skipSecond = false;
            bool skipThird = false;
            if (isLast)
            {
                skipSecond = padding == 2;
                skipThird = padding > 0;
            }
            int startIndex = i * 4;
            byte first;
            byte second;
            byte third;
            byte fourth;
            if (startIndex + 3 < encodedStr.Length)
            {
                first = DecodeChar(encodedStr[startIndex]);
                second = DecodeChar(encodedStr[startIndex + 1]);
                third = DecodeChar(encodedStr[startIndex + 2]);
                fourth = DecodeChar(encodedStr[startIndex + 3]);
            }
            else
            {
                // A short final group reads only the characters that exist and treats the missing
                // ones as zero.
                first = DecodeChar(encodedStr[startIndex]);
                if (startIndex + 1 < encodedStr.Length)
                {
                    second = DecodeChar(encodedStr[startIndex + 1]);
                }
                else
                {
                    second = 0;
                }
                if (startIndex + 2 < encodedStr.Length)
                {
                    third = DecodeChar(encodedStr[startIndex + 2]);
                }
                else
                {
                    third = 0;
                }
                if (startIndex + 3 < encodedStr.Length)
                {
                    fourth = DecodeChar(encodedStr[startIndex + 3]);
                }
                else
                {
                    fourth = 0;
                }
            }
            // Reassembles 24 bits: byte1 is the 6 bits of first plus the top 2 bits of second,
            // byte2 is the low 4 bits of second plus bits 2-5 of third, and byte3 is the low 2
            // bits of third plus all of fourth.
            byte shifted = (byte)(first << 2);
            byte byte1 = (byte)((second & 0x30) >> 4);
            byte1 = (byte)(byte1 + shifted);
            shifted = (byte)((second & 15) << 4);
            byte byte2 = (byte)((third & 60) >> 2);
            byte2 = (byte)(byte2 + shifted);
            shifted = (byte)((third & 3) << 6);
            byte byte3 = fourth;
            byte3 = (byte)(byte3 + shifted);
            startIndex = i * 3;
            buffer[startIndex] = byte1;
            // Bytes that come from padding characters are dropped, because the buffer was sized
            // without room for them.
            if (!skipSecond)
            {
                buffer[startIndex + 1] = byte2;
            }
            if (!skipThird)
            {
                buffer[startIndex + 2] = byte3;
            }
        }
        return buffer;
    }

    /// <summary>
    /// Upper case maps to 0-25, lower case to 26-51, digits to 52-61 and the current plus symbol to
    /// 62; every other character, including '=', becomes 63.
    /// </summary>
    private static byte DecodeChar(char c)
    {
        byte value;
        if ((c >= 'A') && (c <= 'Z'))
        {
            value = (byte)(c - 'A');
        }
        else if ((c >= 'a') && (c <= 'z'))
        {
            value = (byte)((c - 'a') + 0x1a);
        }
        else if ((c >= '0') && (c <= '9'))
        {
            value = (byte)((c - '0') + 0x34);
        }
        else if (c == plusSymbol)
        {
            value = 0x3e;
        }
        else
        {
            value = 0x3f;
        }
        return value;
    }

    public static char PlusSymbol
    {
        get { return plusSymbol; }
        set { plusSymbol = value; }
    }
 
    public static char SlashSymbol
    {
        get { return slashSymbol; }
        set { slashSymbol = value; }
    }

    private static char plusSymbol = '+';
    private static char slashSymbol = '/';
}
