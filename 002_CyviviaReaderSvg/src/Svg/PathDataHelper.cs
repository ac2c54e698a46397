using System;
using System.Windows;

/// <summary>
/// Helper methods for SVG path data.
/// </summary>
internal class PathDataHelper
{
    /// <summary>
    /// SVG draft says that area bounded by path should be defined implicitly by flood fill algorithm
    /// that it means that if path is never closed it should be closed at the end implicitly
    /// Since we use WPF specific path format which shares absolute coordinates instead of relative
    /// we do not care about moveTo command and closing with moveTo command.
    /// </summary>
    /// <param name="str"></param>
    public static void CloseSubpath(ref string str)
    {
        if (str == null || str == "")
        {
            return;
        }
        char cmd;

        // Reading backwards from the end returns the last coordinate token and the command letter
        // that stopped the scan. For example, for "...L10,20" it returns "10,20" and 'L'.
        string secondLastCoord = ReadCoordinate(ref str, str.Length - 1, -1, out cmd);
        if (cmd == 'z' || // path is already closed
            cmd == 'Z' || 
            char.IsLower(cmd) || // relative command
            secondLastCoord == "") // malformed path without coords
        {
            return;
        }
        // so if current command is not relative we get coordinates squence from absolute command:
        int indexFrom;
        // In WPF path markup a leading "F0" or "F1" is the fill rule, not a coordinate.
        if (str[0] == 'F')
        {
            indexFrom = 2;// we skip 'F0' part
        }
        else
        {
            indexFrom = 0;// we start to parse from scratch since this is absolute command
        }
        string firstCoord = ReadCoordinate(ref str, indexFrom, 1, out cmd);

        // Start and end points are compared as text, so "10" and "10.0" count as different. An
        // empty first token never closes the path.
        if (firstCoord != "" && firstCoord == secondLastCoord)
        {
            str = str + 'z';
        }
    }

    /// <summary>
    /// SVG draft specification of Path quite inefficient for automatic processing but too designer friendly.
    /// So in order to be able to find out whether path was closed or not we need to parse it from scratch from the end.
    /// </summary>
    /// <param name="src"></param>
    /// <param name="lastIndex">index to start searching from</param>
    /// <param name="direction">-1, backwards, 1 - forward</param>
    /// <param name="cmd">Last command (expected as z or m in path specification</param>
    /// <returns></returns>
    private static string ReadCoordinate(ref string src, int lastIndex, int direction, out char cmd)
    {
        // format is not that simple because there may be no spaces between coord
        int startIndex = lastIndex;
        cmd = ' ';
        // Both stay -1 until a digit or a boundary is found. A scan that runs off the end of the
        // string leaves separatorLast at -1, so the result is "".
        int separatorLast = -1, lastDigitFound = -1;
        bool startFound = false;
        bool seekSpace = true;
        while (startIndex >= 0 && startIndex < src.Length)
        {
            char c = src[startIndex];
            // Spaces right after a boundary, or at the starting point, are skipped. This way "10,
            // 20" counts as one separator.
            if (seekSpace && ' ' == c)
            {
                // skipping duplicate spaces
                startIndex += direction;
                continue;
            }
            else
            {
                seekSpace = false;
            }

            // The first separator is taken as the inner one of a pair. The token ends only at a
            // second separator, so "10,20" comes back whole.
            if (c == ' ' || c == ',' || c == '|')
            {
                if (startFound)
                {
                    separatorLast = startIndex - direction;
                    break;
                }
                startFound = true;
                seekSpace = true;
            }
            else if (char.IsLetter(c))
            {
                if (direction < 0) // seek backwards
                {
                    cmd = c;
                    // A letter exactly at the starting index leaves no digits, so the result is
                    // "".
                    if (startIndex == lastIndex)
                    {
                        // if there is only one letter we simply discard it
                        separatorLast = startIndex;
                    }
                    else
                    {
                        separatorLast = startIndex - direction;
                    }
                    break;
                }
                //  forward seek mode, any letter is a stop indication
                if (startFound)
                {
                    separatorLast = startIndex - direction;
                    break;
                }
                cmd = c; // command can be defined by letter in the middle of sequence
            }
            else if (char.IsNumber(c) ||
                     '.' == c || // this shouldn't throw error so we silently bypass malformed data
                     '-' == c)
            {
                if (lastDigitFound == -1) // starting from first found number
                {
                    lastDigitFound = startIndex;
                }
                else if (c == '-') // it may may not be a number: "-4-123"
                {
                    if (startFound)
                    {
                        separatorLast = startIndex - direction;
                        break;
                    }
                    startFound = true;
                    seekSpace = true;
                }
            }
            startIndex += direction;
        }

        string result;
        // The result is empty when no digit was seen, no closing boundary was reached, or the
        // boundary sits on the digit itself.
        if (lastDigitFound == -1 || separatorLast == -1 || lastDigitFound == separatorLast)
        {
            result = "";
        }
        else
        {
            if (direction > 0)
            {
                result = src.Substring(lastDigitFound, separatorLast - lastDigitFound + 1);
            }
            else
            {
                result = src.Substring(separatorLast, lastDigitFound - separatorLast + 1);
            }
        }

        result = result.Trim();

        return result;
    }
}
