// Needs to be internal not to be visible outside
internal class IdentifierSanitizer
{
    internal static string SanitizeIdentifier(ref string anyString)
    {
        string validId;

        // Returns the input as is when no change is needed, including null or empty input.
        bool isValid = TrySanitizeIdentifier(ref anyString, out validId);

        if (isValid == true)
            return anyString;

        return validId;
    }

    internal static bool TrySanitizeIdentifier(ref string anyString, out string validId)
    {
        // A true result means no replacement is needed and validId is then null.
        if (string.IsNullOrEmpty(anyString))
        {
            validId = null;
            return true;
        }

        bool isValid = true;

        // Check if the anyString contains only letters, digits and underscores
        for (int i = 0; i < anyString.Length; i++)
        {
            char chr = anyString[i];

            // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
            if (!char.IsLetterOrDigit(chr) && chr != '_')
            {
                isValid = false;
                break;
            }
        }

        if (!isValid)
        {
            // We may only have letters, underlines and digits
            // First character may never be a number
            // 
            // all other characters are replaced by underscores
            // every string not begining with a letter or underscore is prepended with the underscore
            //
            System.Text.StringBuilder sb = new System.Text.StringBuilder(anyString.Length);

            // Example: "1a-b" becomes "_1a_b"; invalid characters are replaced one for one, so
            // length grows by at most one.
            if (!char.IsLetter(anyString[0]) && anyString[0] != '_')
                sb.Append('_');

            for (int i = 0; i < anyString.Length; i++)
            {
                char chr = anyString[i];

                if (char.IsLetterOrDigit(chr) || chr == '_')
                {
                    sb.Append(chr);
                }
                else
                {
                    sb.Append('_');
                }
            }

            validId = sb.ToString();
        }
        else if (!char.IsLetter(anyString[0]) && anyString[0] != '_')
        {
            // Only first character is invalid (it needs to be a letter)
            validId = "_" + anyString;
            isValid = false; // This will cause an update of the id
        }
        else
        {
            validId = null;
        }


        return isValid;
    }
}
