/*
 * Parses one Visio custom property element into a name and a typed value. The constructor runs the
 * steps in a fixed order: it reads the attributes into string fields, drops invisible properties,
 * chooses a name, splits the val text into a type number and a raw value, and converts that raw
 * value using the type attribute. The property is valid only when each step yields a non-null
 * result and nothing throws. Both regexes are static and built on first use, so all instances
 * share them.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;

internal class VisioCustomProperty : IError
{
    private XmlNode _cpNode; // Node set in the constructor

    private string _name;
    private object _value;

    private bool _visio_isValid; // If no error has occured in parsing the object

    private object _rawValue; // Value parsed from the val attribute

    // XML //

    // Attribute values
    private string _nameU;

    private string _lbl;

    private string _val;

    private string _type;

    private string _invis;

    private static Regex _formatParser;

    private static Regex _decValueParser;

    internal VisioCustomProperty(XmlNode cpNode)
    {
        _cpNode = cpNode;

        // An exception from any step, such as double.Parse rejecting malformed text, is caught
        // below and leaves the property invalid instead of propagating.
        _visio_isValid = false;
        try
        {
            GetCompleteInfo();
            // Only the exact text "true" hides a property; a missing invis attribute leaves the
            // field null, so the property is kept.
            if (_invis != "true") // not an invisible property
            {
                DetermineName();
                if (_name != null)
                {
                    TransformStringValue();
                    if (_rawValue != null)
                    {
                        TransformObjValue();
                        if (_value != null)
                            _visio_isValid = true;
                    }
                }
            }
            else
                _visio_isValid = false;
        }
        catch
        {
            _visio_isValid = false;
        }
    }

    private void TransformObjValue()
    {
        // A missing type attribute makes _type null, which falls to the default branch and yields
        // a string. Each typed branch substitutes a fallback when the raw value has another
        // runtime type. Type 6 reads the double as hours, so 1.5 becomes one hour thirty minutes.
        switch (_type) 
        {
            case "0":
            case "1":
            case "4":
            default:
                if (_rawValue is string)
                    _value = (string)_rawValue;
                else
                    _value = _rawValue.ToString();
                break;
            case "2":
                if (_rawValue is double)
                    _value = (double)_rawValue;
                else
                    _value = 0.0d;
                break;
            case "3":
                if (_rawValue is string && (string)_rawValue == "1")
                    _value = true;
                else
                    _value = false;
                break;
            case "5":
                if (_rawValue is System.DateTime)
                    _value = (System.DateTime)_rawValue;
                else
                    _value = System.DateTime.MinValue;
                break;
            case "6":
                if (_rawValue is double)
                    _value = TimeSpan.FromHours((double)_rawValue);
                else
                    _value = TimeSpan.MinValue;
                break;
            case "7":
                if (_rawValue is decimal)
                    _value = (decimal)_rawValue;
                else if (_rawValue is double)
                    _value = Convert.ToDecimal(_rawValue);
                else
                    _value = 0.0m;
                break;
        }
    }

    private void GetCompleteInfo()
    {
        foreach (XmlAttribute att in _cpNode.Attributes)
        {
            switch (att.LocalName)
            {
                case "nameU":
                    _nameU = att.Value;
                    break;
                case "lbl":
                    _lbl = att.Value;
                    break;
                case "val":
                    _val = att.Value;
                    break;
                case "type":
                    _type = att.Value;
                    break;
                case "invis":
                    _invis = att.Value;
                    break;
            }
        }
    }

    private void DetermineName()
    {
        // The label wins over nameU. When both are empty the name stays null, the constructor
        // stops and the property is invalid.
        if (!string.IsNullOrEmpty(_lbl))
            _name = _lbl;
        else if (!string.IsNullOrEmpty(_nameU))
            _name = _nameU;
        else
            _name = null;
    }

    private void TransformStringValue()
    {
        if (_val == null)
        {
            _value = null; // Must be initialized with null
            return;
        }

        // An empty val is kept as an empty-string raw value, so the type conversion still runs and
        // can produce false or 0.0, for example.
        if (_val == "")
        {
            _rawValue = "";
            return;
        }

        // One or two digits after VT become the type number, and everything up to the last closing
        // parenthesis becomes the value, so VT4(abc) gives type 4 and the text abc.
        if (_formatParser == null)
            _formatParser = new Regex(@"VT(?<Type>\d{1,2})\((?<Val>.*)\).*");
        Match m = _formatParser.Match(_val);
        if (!m.Success)
        {
            _value = null; // No error, no match but no info
            return;
        }

        Group type = m.Groups["Type"];
        Group val = m.Groups["Val"];

        ConstructValue(int.Parse(type.Value), val.Value);
    }

    private void ConstructValue(int typeNo, string val)
    {
        // Type numbers other than those handled here leave _rawValue null, which makes the
        // property invalid.
        switch (typeNo)
        {
            case 0:
                _rawValue = double.Parse(val, System.Globalization.CultureInfo.InvariantCulture);
                break;
            case 4:
                _rawValue = val; // as string
                break;
            case 16:
                System.DateTime dt;
                // Dates must match this exact invariant pattern and are taken as local time; any
                // other text leaves the raw value null.
                if (System.DateTime.TryParseExact(val, "yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out dt))
                    _rawValue = dt;
                else
                    _rawValue = null;
                break;
            case 17:
                // The number is read from the start of the text and may have a leading dollar
                // sign, a minus sign and trailing word characters, so $12.50USD gives 12.50. Text
                // that does not match is kept as a string, and _type is set so that
                // TransformObjValue takes its string branch.
                if (_decValueParser == null)
                    _decValueParser = new Regex(@"^(\$)?(?<Value>(-)?\d+(\.)?\d*)\w*");
                Match m = _decValueParser.Match(val);
                if (m != null && m.Success)
                {
                    _rawValue = decimal.Parse(m.Groups["Value"].Value, System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    _rawValue = val; // as string
                    _type = "0";
                }
                break;
        }
    }

    /// <summary>
    /// Gets the name of the shape's custom property with its value as text
    /// </summary>
    /// <returns>name = value</returns>
    public override string ToString()
    {
        if(_visio_isValid)
            return _name + " = " + _value.ToString();
        else
            return "Unvalid VisioCustomProperty";
    }

    /// <summary>
    /// Returns the name of the custom property
    /// </summary>
    public string Name { get { return _name; } }

    /// <summary>
    /// Returns the value of the custom property as object
    /// </summary>
    public object Value { get { return _value; } }

    /// <summary>
    /// Returns if the custom property could be parsed successfully and also included
    /// </summary>
    public bool IsValid { get { return _visio_isValid; } }
}
