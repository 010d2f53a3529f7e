/*
 * Defines a free-text question that also stores whether its timer starts on its own and the time
 * it starts from. Both values are written as XML attributes after the base attributes and read
 * back in the same way.
 */
using System;
using Cosmos.Questionare;
using System.Xml;
namespace Cosmos.Questionare
{
	public class StopwatchQuestionareQuestion : FreeTextQuestionareQuestion
	{
    public enum CountDirection
    {
      CountUp,
      CountDown
    }

    private bool _autoStart = false;
    private double _initialTime = 0;
    
    public StopwatchQuestionareQuestion() : base(){}
    public StopwatchQuestionareQuestion(string inText) : base(inText){}

    public bool AutoStart
    {
      get
      {
        return _autoStart;
      }
    }

    public double InitialTime
    {
      get
      {
        return _initialTime;
      }
    }

    protected override void WriteAttributes(XmlWriter writer)
    {
      base.WriteAttributes(writer);
      writer.WriteAttributeString("AutoStart", _autoStart.ToString());
      writer.WriteAttributeString("InitialTime", _initialTime.ToString());
    }

    protected override void ReadAttributes(XmlReader reader)
    {
      base.ReadAttributes(reader);
      string aValue = reader.GetAttribute("AutoStart");
      if(aValue != null)
      {
        // Boolean.Parse accepts the "True"/"False" written above and throws on any other text.
        _autoStart = Boolean.Parse(aValue);
      }
      else
      {
        _autoStart = false;
      }
      // If InitialTime is missing or does not parse, the field keeps its previous value and is not
      // reset to 0, whereas a missing AutoStart becomes false.
      aValue = reader.GetAttribute("InitialTime");
      if(aValue != null)
      {
        double val = 0;
        if(Double.TryParse(aValue, out val))
        {
          _initialTime = val;
        }
      }
    }
	}
}
