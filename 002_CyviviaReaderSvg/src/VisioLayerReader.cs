using System.Xml;

internal class VisioLayerReader
{
    /// <summary>
    /// Method tests if the element is the Visio layer
    /// </summary>
    /// <param name="node"></param>
    public static bool IsLayerNode(XmlNode node)
    {
        if (node.LocalName == "layer" && node.NamespaceURI.StartsWith("http://schemas.microsoft.com/visio"))
            return true;
        else
            return false;
    }

    /// <summary>
    /// Returns layer with its name and index
    /// </summary>
    /// <param name="node"></param>
    public static LayerInfo ParseLayer(XmlNode node)
    {
        // Attributes are looked up by qualified name, so only the v: prefix is recognised. A
        // missing name or index yields null.
        if (node.Attributes["v:name"] == null || node.Attributes["v:index"] == null)
            return null;

        string layerName = node.Attributes["v:name"].Value;
        int layerIndex;
        LayerInfo layer;
        // A non-integer index also yields null, so callers treat both cases alike.
        if(int.TryParse(node.Attributes["v:index"].Value, out layerIndex))
            layer = new LayerInfo(layerName, layerIndex);
        else
            layer = null;

        return layer;
    }

    /// <summary>
    /// Returns the raw ';'-separated index list that LayerRegistry.AssignLayers parses, or null
    /// when the attribute is absent.
    /// </summary>
    public static string GetLayerMember(XmlNode node)
    {
        XmlAttribute att = node.Attributes["v:layerMember"];
        if (att != null)
            return att.Value;
        else
            return null;
    }
}
