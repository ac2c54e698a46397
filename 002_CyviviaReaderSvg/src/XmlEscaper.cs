/*
 * Escapes a string for XML text and double-quoted attribute values, turning null into an empty
 * string.
 */
using System.Text;

internal partial class XmlEscaper
{
    public const string ViewboxName = "EvaluationFirewallViewbox";
    public const string ImageName = "EvaluationFirewallImage";

    public static string EscapeXmlText(string unescapedString)
    {
        if (unescapedString == null)
            return "";

        StringBuilder output = new StringBuilder();
        // Markup characters become entity references and codes 32 to 255 are copied. A valid
        // surrogate pair becomes one numeric reference to its code point, with the index skipping
        // the low half. Every other character, lone surrogates included, becomes a decimal
        // reference written with invariant formatting.
        for (int i = 0; i < unescapedString.Length; i++)
        {
            char ch = unescapedString[i];
            if (ch == '&') { output.Append("&amp;"); }
            else if (ch == '"') { output.Append("&quot;"); }
            else if (ch == '<') { output.Append("&lt;"); }
            else if (ch == '>') { output.Append("&gt;"); }
            else if (ch >= 32 && ch < 256) output.Append(ch);
            else if (char.IsHighSurrogate(ch) && i + 1 < unescapedString.Length && char.IsLowSurrogate(unescapedString[i + 1]))
                output.Append("&#" + char.ConvertToUtf32(ch, unescapedString[++i]).ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + ";");
            else output.Append("&#" + ((int)ch).ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + ";");
        }
        return output.ToString();
    }
}
