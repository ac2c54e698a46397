using System.Collections.Generic;
using System.Windows.Media;

//helps to get information on device fonts used in WMF file
//(each device uses its one fonts to draw text, so information on symbols used is needed to substitute text correctly)
internal class GlyphMapCache
{
    public GlyphMapCache()
    {
        map = new Dictionary<string, FontGlyphMap>();
    }

    /// <summary>
    /// Builds the glyph map for a font name on first use and reuses it afterwards.
    /// </summary>
    public FontGlyphMap GetGlyphMap(string name)
    {
        FontGlyphMap map;
        if (!this.map.TryGetValue(name, out map))
        {
            IDictionary<int, ushort> CharIndex = GetCharIndex(name);
            map = new FontGlyphMap(name, CharIndex);
            this.map.Add(name, map);
        }
        return map;
    }

    /// <summary>
    /// Returns the character that is drawn with the glyph index ch in the font with the specified name.
    /// </summary>
    public char MapChar(string name, char ch)
    {
        return GetGlyphMap(name).FindCharacter(ch);
    }

    //Forces font engine to load font data and read CharacterMap
    private IDictionary<int, ushort> GetCharIndex(string fontName)
    {
        // Stays null when no typeface of the family yields glyph data; FindCharacter then returns
        // '\0' for every glyph.
        IDictionary<int, ushort> CharIndex = null;

        FontFamily currentFont = new FontFamily(fontName);

        ICollection<Typeface> typefaces = currentFont.GetTypefaces();
        if (typefaces != null && typefaces.Count > 0)
        {
            Typeface typeface = null;
            // The map of the last typeface that yields glyph data is kept.
            foreach (var face in typefaces)
            {
                typeface = face;

                GlyphTypeface g;
                if (typeface.TryGetGlyphTypeface(out g))
                {
                    CharIndex = g.CharacterToGlyphMap;
                }
            }

            GlyphTypeface glyphFace;
            if (typeface != null &&
                typeface.TryGetGlyphTypeface(out glyphFace))
            {
                CharIndex = glyphFace.CharacterToGlyphMap;
            }
        }

        return CharIndex;
    }

    //node for each font that is used in WMF file 
    internal class FontGlyphMap
    {
        public FontGlyphMap(string fontName, IDictionary<int, ushort> CharIndex)
        {
            FamilyName = fontName;
            CharMap = new Dictionary<char, char>();

            GlyphIndexMap = CharIndex;
        }

        public char FindCharacter(char character)
        {
            //if mapping does not exist, then search the character that uses this glyph index
            char symbol;

            // CharMap entries take precedence. Otherwise the first character whose glyph index
            // equals the value is used, and that result is not stored in CharMap.
            if (!CharMap.TryGetValue(character, out symbol))
            {
                // '\0' marks a glyph with no character; callers replace it.
                symbol = '\x0';
                if (GlyphIndexMap != null)
                {
                    foreach (KeyValuePair<int, ushort> pair in GlyphIndexMap)
                    {
                        if (pair.Value == character)
                        {
                            symbol = (char)pair.Key;
                            break;
                        }
                    }
                }
            }

            return symbol;
        }

        private string familyName;

        public string FamilyName
        {
            get { return familyName; }
            private set { familyName = value; }
        }

        //dictionary of mappings
        public Dictionary<char, char> CharMap;

        //character code, glyph index mapping
        public IDictionary<int, ushort> GlyphIndexMap;

    }

    //current mappings
    private Dictionary<string, FontGlyphMap> map;
}
