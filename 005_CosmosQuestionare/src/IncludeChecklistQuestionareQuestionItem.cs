/*
 * One entry of an included-checklist question, which points at a questionnaire template by id and
 * carries display text in one or more languages, a mandatory flag, a progress status and, when
 * done, the included checklist's reported result. It is read and written as XML through the
 * IndexDictionaryItemBase hooks, with scalar values as attributes and the result and per-language
 * texts as child elements. Copy round-trips the item through XmlSerializer so that CopyHelper can
 * assign fresh ids.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using Cosmos.Questionare.Interfaces;
using System.IO;
using System.Text;
using System.Linq;

namespace Cosmos.Questionare
{
	public class IncludeChecklistQuestionareQuestionItem : IndexDictionaryItemBase, IIncludeChecklistQuestionareQuestionItem
	{
		#region Member fields

		int _questionareTemplateId;
		string _text;
		bool _isMandatory;
		/// <summary>
		/// Key used for Text child elements that carry no Lang attribute.
		/// </summary>
		string _defaultLanguage = Questionare.DefaultLanguage;
		/// <summary>
		/// Per-language texts keyed by language code; ConvertToSingleLanguage reduces this set and
		/// copies the chosen entry into Text.
		/// </summary>
		public Dictionary<string, string> Texts = new Dictionary<string, string>();

		#endregion

		#region Construction

		public IncludeChecklistQuestionareQuestionItem() : base()
		{
			// Name is taken from the item's Id as it stands after the base constructor.
			this.Name = this.Id.ToString();
			Status = IncludeChecklistQuestionareQuestionItemStatus.NotStarted;
		}

		public IncludeChecklistQuestionareQuestionItem(int inQuestionareTemplateId) : base()
		{
			this.Name = this.Id.ToString();
			_questionareTemplateId = inQuestionareTemplateId;
			Status = IncludeChecklistQuestionareQuestionItemStatus.NotStarted;
		}

		/// <summary>
		/// Copies the template id, text, mandatory flag, live header id and status; Name, Texts and
		/// Result keep their defaults.
		/// </summary>
		public IncludeChecklistQuestionareQuestionItem(IncludeChecklistQuestionareQuestionItem inItem)
		{
			_questionareTemplateId = inItem.QuestionareTemplateId;
			Text = inItem.Text;
			IsMandatory = inItem.IsMandatory;
			LiveHeaderId = inItem.LiveHeaderId;
			Status = inItem.Status;
		}

		/// <summary>
		/// Serializes to an XML string, lets CopyHelper.GenerateNewIds rewrite the ids in it, and
		/// then deserializes. The copy carries everything XmlSerializer writes, but under new ids.
		/// </summary>
		public IncludeChecklistQuestionareQuestionItem Copy()
		{
			XmlSerializer xs = new XmlSerializer(GetType());
			StringBuilder sb = new StringBuilder();
			TextWriter tw = new StringWriter(sb);
			xs.Serialize(tw, this);
			string newXml = CopyHelper.GenerateNewIds(sb.ToString());
			xs = new XmlSerializer(this.GetType());
			TextReader tr = new StringReader(newXml);
			return (IncludeChecklistQuestionareQuestionItem)xs.Deserialize(tr);
		}
		#endregion

		#region Properties

		public int QuestionareTemplateId
		{
			get { return _questionareTemplateId; }
		}

		public string Text
		{
			get { return _text; }
			set
			{
				_text = value;
				RaisePropertyChangedEvent("Text");
			}
		}

		public bool IsMandatory
		{
			get
			{
				return _isMandatory;
			}
			set
			{
				_isMandatory = value;
				RaisePropertyChangedEvent("IsMandatory");
			}
		}

		public Guid? LiveHeaderId { get; set; }

		public IncludeChecklistQuestionareQuestionItemStatus Status { get; set; }

		public ReportedResult Result { get; set; }

		#endregion

		#region Overridable Methods

		protected override void DoReadXml(XmlReader reader)
		{
			base.DoReadXml(reader);
			// QuestionareTemplateId is required: a missing or non-integer value makes int.Parse
			// throw.
			_questionareTemplateId = int.Parse(reader.GetAttribute("QuestionareTemplateId"));
			_text = reader.GetAttribute("Text");

			string val = reader.GetAttribute("LiveHeaderId");
			if (!string.IsNullOrEmpty(val))
				this.LiveHeaderId = new Guid(val);

			val = reader.GetAttribute("IsMandatory");
			if (val != null)
				_isMandatory = bool.Parse(val);

			// Status is stored as its integer value, matching what WriteXml writes.
			val = reader.GetAttribute("Status");
			if (val != null)
				Status = (IncludeChecklistQuestionareQuestionItemStatus)int.Parse(val);

			// An empty element has no children, so the reader is not moved past its start tag.
			if (!reader.IsEmptyElement)
				reader.ReadStartElement();
			// Reads children until the closing tag or the next IncludeItem sibling, skipping
			// unknown elements one node at a time.
			while (reader.NodeType != XmlNodeType.EndElement && reader.Name != "IncludeItem")
			{
				switch (reader.Name)
				{
					case "ReportedResult":
						this.Result = new ReportedResult();
						Result.ReadXml(reader);
						reader.Read();
						break;
                    case "Text":
                        // A Text element without Lang is stored under the default language, and a
                        // repeated language overwrites the earlier entry.
                        string lang = reader.GetAttribute("Lang");
                        if (lang == null)
                            lang = _defaultLanguage;
                        
                        string s = ReadTextOrCDATASection(reader);
                        if (Texts.ContainsKey(lang))
                            Texts[lang] = s;
                        else
                            Texts.Add(lang, s);
                     break;
					default:
						reader.Read();
						break;
				}
			}
		}

		public override void WriteXml(XmlWriter writer)
		{
			base.WriteXml(writer);
			writer.WriteAttributeString("QuestionareTemplateId", _questionareTemplateId.ToString());
			writer.WriteAttributeString("Text", _text);
			writer.WriteAttributeString("Status", ((int)Status).ToString());
			writer.WriteAttributeString("IsMandatory", _isMandatory.ToString());
			if (LiveHeaderId.HasValue)
				writer.WriteAttributeString("LiveHeaderId", LiveHeaderId.Value.ToString());

			if (this.Result != null)
			{
				writer.WriteStartElement("ReportedResult");
				Result.WriteXml(writer);
				writer.WriteEndElement();
			}

            // Per-language texts are written only at compatibility level 2 or above, while the
            // single Text attribute is always written.
            if (SerializationContext.GetReadWriteCompatibilityLevel(writer) >= 2)
            {
                foreach (KeyValuePair<string, string> kvp in Texts)
                {
                    writer.WriteStartElement("Text");
                    writer.WriteAttributeString("Lang", kvp.Key);
                    writer.WriteCData(kvp.Value);
                    writer.WriteEndElement();
                }
            }
		}

		#endregion

        #region Public methods

        /// <summary>
        /// Keeps only the entry for the given language and copies it into Text when any entry
        /// remains.
        /// </summary>
        public void ConvertToSingleLanguage(string language)
        {
            Texts = ApplySingleLanguageToMultiLanguageList(Texts, language);
            if (Texts.Count() > 0)
                Text = Texts[language];
        }

        #endregion
	}
}
