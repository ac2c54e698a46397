using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;

internal class VisioDataReader
{
    /// <summary>
    /// Method tests if the element is the Visio custom properties element
    /// </summary>
    /// <param name="node"></param>
    public static bool IsCustomPropsNode(XmlNode node)
    {
        // Only the namespace prefix is compared, so any Visio namespace URI that begins with this
        // string matches.
        return node.LocalName == "custProps" && node.NamespaceURI.StartsWith("http://schemas.microsoft.com/visio");
    }

    /// <summary>
    /// Returns the valid custom properties with their names as keys, or null when there are none
    /// </summary>
    /// <param name="custProps"></param>
    public static Dictionary<string, object> ReadCustomProperties(XmlNode custProps)
    {
        Dictionary<string, object> customPropertiesDictionary = new Dictionary<string, object>();
        foreach (XmlNode cp in custProps.ChildNodes)
        {
            if (cp.NodeType != XmlNodeType.Element || cp.LocalName != "cp")
                continue;

            VisioCustomProperty vcp = new VisioCustomProperty(cp);
            // A later cp element with the same Name overwrites the earlier value instead of
            // throwing.
            if (vcp.IsValid)
                customPropertiesDictionary[vcp.Name] = vcp.Value;
        }
        // Callers get null, not an empty dictionary, when no cp child was valid, so they must
        // check for null.
        if (customPropertiesDictionary.Count == 0)
            customPropertiesDictionary = null;
        return customPropertiesDictionary;
    }

    /// <summary>
    /// Creates a DataTable with one row for each object and one column for each custom property
    /// </summary>
    /// <param name="vis_Data"></param>
    /// <param name="nameToId"></param>
    public static DataTable BuildVisioDataTable(Dictionary<object, Dictionary<string, object>> vis_Data, Dictionary<object, string> nameToId)
    {
        // Null or empty input yields null rather than an empty table.
        if (vis_Data == null || vis_Data.Count == 0)
            return null;

        #region Construct temporary dictionary

        Dictionary<string, Type> columns = new Dictionary<string, Type>();
        List<string> columnsToString = new List<string>();
        foreach (var eDictionary in vis_Data.Values)
        {
            foreach (var element in eDictionary)
            {
                string key = element.Key;
                Type columnType;
                // A column takes the type of the first value seen under that key, and a later
                // value of another type widens it to string. Example: "Cost" seen as Double, then
                // as String, becomes a string column, and every Cost value is written through
                // ToString.
                if (columns.TryGetValue(key, out columnType))
                {
                    if (columnType != element.Value.GetType())
                    {
                        // change to string
                        columns[key] = typeof(string);
                        columnsToString.Add(key);
                    }
                    continue;
                }
                columns.Add(key, element.Value.GetType());
            }
        }

        #endregion

        #region Construct DataTable

        DataTable visioData = new DataTable("Visio Data");
        visioData.Columns.Add("ObjectName", typeof(string));
        foreach(var column in columns)
        {
            string key = column.Key;
            if (key == "ObjectName") // One of the properties has the same name as the first column
                key += "_2"; // Set the column name to ObjectName_2

            visioData.Columns.Add(key, column.Value);
        }

        foreach (var row in vis_Data)
        {
            DataRow newRow = visioData.NewRow();
            // Every key of vis_Data must be present in nameToId, because the indexer throws
            // KeyNotFoundException otherwise.
            newRow[0] = nameToId[row.Key];
            foreach (var r in row.Value)
            {   
                string columnIndex = r.Key;
                // This must apply the same rename as the column loop above, or the value would be
                // written to the wrong column.
                string columnName = columnIndex == "ObjectName" ? columnIndex + "_2" : columnIndex;
                // Values of a widened column are converted so the DataRow accepts them in a string
                // column.
                if (columnsToString.Contains(columnIndex))
                    newRow[columnName] = r.Value.ToString();
                else
                    newRow[columnName] = r.Value;
            }
            visioData.Rows.Add(newRow);
        }

        #endregion

        return visioData;
    }
}
