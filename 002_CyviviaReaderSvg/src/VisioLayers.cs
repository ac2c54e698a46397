/*
 * Keeps Visio layers by name and collects the UI elements that belong to each one. Layers are
 * registered first, each with an index. AssignLayers then looks up an element's
 * semicolon-separated index list among the registered layers and appends the element to each
 * match. An element is not recorded for a layer that is registered after it was assigned.
 */
using System.Collections.Generic;
using System.Windows;

internal class LayerInfo
{
    private string _name;
    private int _index;
    private List<UIElement> _objectList;

    public string Name
    {
        get { return _name; }
        private set { _name = value; }
    }
    public int Index
    {
        get { return _index; }
        private set { _index = value; }
    }
    public List<UIElement> Members
    {
        get { return _objectList; }
        private set { _objectList = value; }
    }

    public LayerInfo(string name, int index)
    {
        Name = name;
        Index = index;
        Members = new List<UIElement>();
    }
}

/// <summary>
/// This class stores the layers with their names as keys; each layer holds the list of objects (list of UIElements) assigned to it
/// </summary>
internal class LayerRegistry
{
    private Dictionary<string, LayerInfo> _layerList;

    #region Constructors

    public LayerRegistry()
    {
        _layerList = new Dictionary<string, LayerInfo>();
    }

    #endregion

    #region Functional Methods
    
    public void Register(LayerInfo layer)
    {
        if (_layerList == null)
            _layerList = new Dictionary<string, LayerInfo>();

        // When a layer with an already registered name arrives, its members are appended to the
        // existing entry. The existing name and index are kept, and the new LayerInfo is not
        // stored.
        if (_layerList.ContainsKey(layer.Name))
        {
            LayerInfo rLayer = _layerList[layer.Name];
            foreach(var l in layer.Members)
                rLayer.Members.Add(l);
        }
        else
            _layerList.Add(layer.Name, layer);
    }

    /// <summary>
    /// Adds the element to all layers whose indices are listed in layerMember (separated by ';')
    /// </summary>
    /// <param name="layerMember"></param>
    /// <param name="element"></param>
    public void AssignLayers(string layerMember, UIElement element)
    {
        try
        {
            // For "0;2" the element is added to the layers with index 0 and 2. Parts that are not
            // integers, or that match no layer, are skipped, and a null layerMember throws inside
            // the try and is ignored.
            foreach (string layerIndex in layerMember.Split(';'))
            {
                int lId;
                if (int.TryParse(layerIndex, out lId))
                {
                    LayerInfo vLayer = GetLayerWithIndex(lId);
                    if(vLayer != null)
                        vLayer.Members.Add(element);
                }
            }
        }
        catch
        {
            // Just ignore
        }
    }

    public List<UIElement> GetMembers(string layerName)
    {
        LayerInfo layer;

        // The result is the layer's own Members list, so changes made to it change the registry;
        // an unknown name gives null.
        if (_layerList.TryGetValue(layerName, out layer))
            return layer.Members;

        return null;
    }

    public List<string> GetLayerNames()
    {
        List<string> layerNames = new List<string>();
        foreach (string layerName in _layerList.Keys)
            layerNames.Add(layerName);
        return layerNames;
    }

    #endregion

    #region Utility Methods

    private LayerInfo GetLayerWithIndex(int index)
    {
        LayerInfo layer = null;

        // A linear search that returns the first layer with the index, in dictionary enumeration
        // order, or null if no layer has it.
        foreach (LayerInfo vLayer in _layerList.Values)
        {
            if (vLayer.Index == index)
            {
                layer = vLayer;
                break;
            }
        }
        return layer;
    }

    #endregion
}
