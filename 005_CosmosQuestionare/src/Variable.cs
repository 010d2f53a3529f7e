/*
 * Defines a named variable that holds a value, a display text, a comparison type and nested child
 * variables, and serializes them to and from XML. The comparison type decides how IsAnswerEqualTo,
 * IsAnswerLessThan and IsAnswerGreaterThan read the stored value: as a date in a fixed format, as
 * a decimal, or as plain text. The setters for Value, Text and CompareAsType each call
 * RaisePropertyChangedEvent with the property name. Enumerate treats the value as a list separated
 * by pipe characters.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using System.Globalization;
using Cosmos.Questionare;
using Newtonsoft.Json;

namespace Cosmos.Questionare
{
  public class Variable : IndexDictionaryItemBase, IVariable, IXmlSerializable, IWorkFlowComparable, IListVariable
  {
    /// <summary>
    /// Child variables; every constructor creates the list empty, and a nested Variables element
    /// fills it on read.
    /// </summary>
    private VariableList _variables = null;
    private string _value = null;
    private string _text = null;
    private VariableType _compareAsType;
    /// <summary>
    /// Set to the UTC time at construction, written with a UTC kind, and read back from the "u"
    /// format.
    /// </summary>
    private DateTime _lastChanged = System.DateTime.UtcNow;

    public Variable() : base()
    {
      _value = _text = string.Empty;
      _variables = new VariableList();
    }

    public Variable(string inName) : this()
    {
      Name = inName;
    }

    public DateTime LastChanged { get => _lastChanged; set => _lastChanged = value; }

    /// <summary>
    /// Infers the comparison type in the order date, integer, decimal, text: "42" gives Integer,
    /// "4.2" gives Decimal, and "abc" or an empty string gives Text; Value and Text both start as
    /// inValue.
    /// </summary>
    public Variable(string inName, string inValue) : this(inName)
    {
      Value = Text = inValue;
      DateTime oVal;
      if(Utils.ParseDate(inValue, out oVal))
      {
        CompareAsType = VariableType.DateTime;
        return;
      }
      int iVal;
      if(Utils.ParseInt(inValue, out iVal))
      {
        CompareAsType = VariableType.Integer;
        return;
      }
      decimal dVal;
      if(Utils.ParseDecimal(inValue, out dVal))
      {
        CompareAsType = VariableType.Decimal;
        return;
      }
      CompareAsType = VariableType.Text;
    }

    /// <summary>
    /// Inference runs first, and then only Text is replaced.
    /// </summary>
    public Variable(string inName, string inValue, string inText) : this(inName, inValue)
    {
      Text = inText;
    }

    /// <summary>
    /// The given type replaces the inferred one.
    /// </summary>
    public Variable(string inName, string inValue, VariableType inCompareType) : this(inName, inValue) 
    {
      CompareAsType = inCompareType;
    }

    public VariableList Variables
    {
      get
      {
        return _variables;
      }
    }

    public string Value
    {
      get
      {
        return _value;
      }
      set
      {
        _value = value;
        RaisePropertyChangedEvent("Value");
      }
    }

    public string Text
    {
      get
      {
        return _text;
      }
      set
      {
        _text = value;
        RaisePropertyChangedEvent("Text");
      }
    }

    public VariableType CompareAsType
    {
      get
      {
        return _compareAsType;
      }
      set
      {
        _compareAsType = value;
        RaisePropertyChangedEvent("CompareAsType");
      }
    }

    /// <summary>
    /// Copies only the value, text and type; Name, children and LastChanged stay as they are.
    /// </summary>
    public virtual void Assign(IVariable inVariable)
    {
      Value = inVariable.Value;
      Text = inVariable.Text;
      CompareAsType = inVariable.CompareAsType;
    }

    /// <summary>
    /// CompareAs and LastChanged are read from the start tag before stepping into the children,
    /// because attributes can only be read there.
    /// </summary>
    protected override void DoReadXml(XmlReader reader)
    {
      base.DoReadXml(reader);
      // If the CompareAs attribute is missing, int.Parse throws.
      _compareAsType = (VariableType)int.Parse(reader.GetAttribute("CompareAs"));
      string aDate = reader.GetAttribute("LastChanged");
      if(!string.IsNullOrEmpty(aDate))
      {
        _lastChanged = System.DateTime.ParseExact(aDate, "u", System.Globalization.CultureInfo.InvariantCulture);
      }
      reader.ReadStartElement();
      bool foundText = false;
      // Unknown child elements and other nodes are skipped.
      while(reader.NodeType != XmlNodeType.EndElement)
      {
        switch(reader.Name)
        {
          case "Value":
            reader.ReadStartElement();
            _value = reader.ReadContentAsString();
            reader.ReadEndElement();
            break;
          case "Text":
            reader.ReadStartElement();
            _text = reader.ReadContentAsString();
            foundText = true;
            reader.ReadEndElement();
            break;
          case "Variables":
            _variables.ReadXml(reader);
            break;
          default:
            reader.Skip();
            break;
        }
      }
      // Data written at compatibility level 1 or lower has no Text element, so an empty Text falls
      // back to Value.
      if(foundText==false && _text == "")
      {
        _text = _value;
      }
    }

    public override void WriteXml(XmlWriter writer)
    {
      base.WriteXml(writer);
      writer.WriteAttributeString("CompareAs", ((int)_compareAsType).ToString());
      // SpecifyKind only relabels the value as UTC without shifting it, and the "u" format writes
      // it without any conversion.
      _lastChanged = System.DateTime.SpecifyKind(_lastChanged, DateTimeKind.Utc);
      writer.WriteAttributeString("LastChanged", _lastChanged.ToString("u"));
      writer.WriteStartElement("Value");
      // Values are written as CDATA so markup characters in them need no escaping.
      writer.WriteCData(_value);
      writer.WriteEndElement();
      // Text is left out at level 1 or below, and the fallback in DoReadXml restores it on read.
      if(SerializationContext.GetReadWriteCompatibilityLevel(writer) > 1)
      {
        writer.WriteStartElement("Text");
        writer.WriteCData(_text);
        writer.WriteEndElement();
      }
      writer.WriteStartElement("Variables");
      _variables.WriteXml(writer);
      writer.WriteEndElement();
    }

    /// <summary>
    /// Dates are compared after ParseAsDateTime; numbers (Integer or Decimal) must both parse with
    /// invariant culture, so "5" equals "5.00"; text uses exact, case-sensitive equality, and two
    /// nulls count as equal.
    /// </summary>
    public bool IsAnswerEqualTo(string inValue, bool inTestProposedAnswer)
    {
      if(CompareAsType == VariableType.DateTime)
      {
        DateTime ourDate = DateTime.MinValue;
        DateTime theirDate = DateTime.MinValue;
        ParseAsDateTime(_value, inValue, ref ourDate, ref theirDate);
        return ourDate == theirDate;
      }
      else if(CompareAsType == VariableType.Decimal || CompareAsType == VariableType.Integer)
      {
        decimal theirVal;
        decimal ourVal;
        return (decimal.TryParse(inValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out theirVal) &&
          decimal.TryParse(_value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out ourVal) && 
          ourVal.Equals(theirVal));
      }
      else
      {
        if(_value != null && inValue != null)
        {
          return _value.Equals(inValue);
        }
        else if(_value == null && inValue == null)
        {
          return true;
        }
        else
        {
          return false;
        }
      }
    }

    /// <summary>
    /// In text mode this compares lengths, not alphabetical order: "ab" is less than "abc", while
    /// "b" and "a" are neither less nor greater than each other; a null stored value is always
    /// less.
    /// </summary>
    public bool IsAnswerLessThan(string inValue, bool inTestProposedAnswer)
    {
      if(CompareAsType == VariableType.DateTime)
      {
        DateTime ourDate = DateTime.MinValue;
        DateTime theirDate = DateTime.MinValue;
        ParseAsDateTime(_value, inValue, ref ourDate, ref theirDate);
        return (ourDate < theirDate);
      }
      else if(CompareAsType == VariableType.Decimal || CompareAsType == VariableType.Integer)
      {
        decimal theirVal;
        decimal ourVal;
        return (decimal.TryParse(inValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out theirVal) &&
          decimal.TryParse(_value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out ourVal) && 
          ourVal < theirVal);
      }
      else
      {
        if(_value == null)
        {
          return true;
        }
        return (_value.Length < inValue.Length);
      }
    }

    /// <summary>
    /// Mirrors IsAnswerLessThan; in text mode a null stored value is never greater.
    /// </summary>
    public bool IsAnswerGreaterThan(string inValue, bool inTestProposedAnswer)
    {
      if(CompareAsType == VariableType.DateTime)
      {
        DateTime ourDate = DateTime.MinValue;
        DateTime theirDate = DateTime.MinValue;
        ParseAsDateTime(_value, inValue, ref ourDate, ref theirDate);
        return (ourDate > theirDate);
      }
      else if(CompareAsType == VariableType.Decimal || CompareAsType == VariableType.Integer)
      {
        decimal theirVal;
        decimal ourVal;
        return (decimal.TryParse(inValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out theirVal) &&
          decimal.TryParse(_value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out ourVal) && 
          ourVal > theirVal);
      }
      else
      {
        if(_value == null)
        {
          return false;
        }
        return (_value.Length > inValue.Length);
      }
    }

    /// <summary>
    /// A value that does not parse, null included, leaves its date at DateTime.MinValue, so two
    /// unparsable values compare as equal.
    /// </summary>
    private void ParseAsDateTime(string ourVal, string theirVal, ref DateTime ourDate, ref DateTime theirDate)
    {
      try
      {
        ourDate = DateTime.ParseExact(ourVal, "yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture);
      }
      catch
      {
      }
      try
      {
        theirDate = DateTime.ParseExact(theirVal, "yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture);
      }
      catch
      {
      }
    }

    /// <summary>
    /// Splits Value on '|' and calls inMethod once for each piece in order, empty pieces included:
    /// "a||b" gives "a", "" and "b", and an empty Value gives a single call with "".
    /// </summary>
    public virtual void Enumerate(Cosmos.Questionare.ListVariableEnumeratorCallback inMethod)
    {
        string[] split = Value.Split(new char[] { '|'});
        foreach(string val in split)
        {
            inMethod(val);
        }
    }
  }
}
