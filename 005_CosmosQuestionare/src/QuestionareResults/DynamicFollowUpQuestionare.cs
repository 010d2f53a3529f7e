/*
 * Describes a follow-up questionnaire carried as a result of a parent questionnaire. It owns a
 * nested Questionare, flags for including its results in the parent checklist, a publish scope and
 * target, and a set of delayed-publishing values. WriteXml puts all settings as attributes on a
 * FollowUp element and nests the questionnaire's XML inside it. DoReadXml reads the same
 * attributes and then hands the reader to the nested questionnaire. PredictPublishedFollowUpName
 * decides whether the follow-up's name can be worked out now by substituting variables.
 * UpdateStartEndTimeFromDelayedPublishingValues turns the delay values into a start and end time
 * measured from the moment the store finished the checklist.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;

using Cosmos.Questionare;
using Cosmos.Questionare.Interfaces;
using Cosmos.Questionare.ResourceDataTypes;
using Math = System.Math;

namespace Cosmos.Questionare.QuestionareResults
{
    public class DynamicFollowUpQuestionare : QuestionareResult
    {
        /// <summary>
        /// Created in the parameterless constructor, so it is non-null unless the Questionare
        /// setter is given null. Both DoReadXml and WriteXml call into it directly.
        /// </summary>
        private IQuestionare _questionare = null;

        public bool CanCancelFollowup { get; set; } = true;

        public FollowUpTypes FollowUpType { get; set; } = FollowUpTypes.Delayed;

        public DynamicFollowUpQuestionare() : base()
        {
            this._questionare = new Questionare();

            this._resultType = DynamicFollowUpQuestionare.ResultType;

            // The result priority is -50 here, while DynamicFollowUpQuestionareTie uses 50.
            this._priority = -50;
        }

        public DynamicFollowUpQuestionare(string inName) : this()
        {
            this.Name = inName;

            // The name goes to both this result and the nested questionnaire.
            this._questionare.Name = inName;
        }

        public IQuestionare Questionare
        {
            get
            {
                return this._questionare;
            }

            set
            {
                _questionare = value;
            }
        }

        public bool IncludeResultsInParentChecklist { get; set; }

        public Guid IncludeResultsAfterStepId { get; set; }

        // Endpoint delayed publishing
        public bool UseDelayedPublishing { get; set; }
        /// <summary>
        /// Values of zero or more are a plain delay in seconds. Negative values from -100000 to
        /// -299999 select the coded cases handled in UpdateStartEndTimeFromDelayedPublishingValues.
        /// </summary>
        public int DelayPublishingBySeconds { get; set; }
        /// <summary>
        /// Uses the same encoding as DelayPublishingBySeconds, but applies it to the end time,
        /// measured from the computed start.
        /// </summary>
        public int DelayPublishingOpenForSeconds { get; set; }
        /// <summary>
        /// Kept as text and parsed with DateTime.TryParse only when a negative delay matches none
        /// of the coded ranges.
        /// </summary>
        public string DelayPublishingUntilDate{ get; set; }
        public string DelayPublishingOpenUntilDate{ get; set; }
        public int DelayPublishingByDays { get; set; }
        public int DelayPublishingOpenForDays { get; set; }

        public static string ResultType = "DynamicFollowUpQuestionare";
        public String FollowUpQuestionareName { get; set;  }
        public int FollowUpQuestionareId { get; set; }
        public FollowUpPublishScope PublishScope { get; set; }
        public String FollowUpTargetId { get; set; }

        protected override void DoReadXml(XmlReader reader)
        {
            base.DoReadXml(reader);
            // Moves past the current start tag. The attributes below are then read from the
            // element the reader lands on, which on the write side is the FollowUp element.
            reader.ReadStartElement();
            
            // Every attribute is optional, and a missing one leaves the current value, such as the
            // true default of CanCancelFollowup or Delayed for FollowUpType. Values that are
            // present must parse, because bool.Parse, int.Parse and new Guid throw on malformed
            // text.
            var value = reader.GetAttribute("Activated");
            if (value != null) this.Activated = bool.Parse(value);

            value = reader.GetAttribute("IncludeResultsInParentChecklist");
            if (value != null) IncludeResultsInParentChecklist = bool.Parse(value);

            value = reader.GetAttribute("IncludeResultsAfterStepId");
            if (value != null) IncludeResultsAfterStepId = new Guid(value);

            value = reader.GetAttribute("CanCancelFollowup");
            if (value != null) CanCancelFollowup = bool.Parse(value);

            // Endpoint delayed publishing
            value = reader.GetAttribute("UseDelayedPublishing");
            if (value != null) UseDelayedPublishing = bool.Parse(value);
            value = reader.GetAttribute("DelayPublishingBySeconds");
            if (value != null) DelayPublishingBySeconds = int.Parse(value);
            value = reader.GetAttribute("DelayPublishingOpenForSeconds");
            if (value != null) DelayPublishingOpenForSeconds = int.Parse(value);

            value = reader.GetAttribute("FollowUpQuestionareName");
            if (value != null) this.FollowUpQuestionareName = value;
            
            value = reader.GetAttribute("FollowUpQuestionareId");
            if (value != null) this.FollowUpQuestionareId = int.Parse(value);
            
            value = reader.GetAttribute("PublishScope");
            if(value != null) this.PublishScope = (FollowUpPublishScope) int.Parse(value);
            
            value = reader.GetAttribute("FollowUpTargetId");
            if (value != null) FollowUpTargetId = value;
            
            value = reader.GetAttribute("FollowUpType");
            // WriteXml stores the enum as its integer, and Enum.Parse accepts that numeric text as
            // well as a member name.
            if (value != null) FollowUpType =
                (FollowUpTypes) Enum.Parse(typeof(FollowUpTypes), value);
            
            value = reader.GetAttribute("DelayPublishingUntilDate");
            if (value != null) DelayPublishingUntilDate = value;
            
            value = reader.GetAttribute("DelayPublishingOpenUntilDate");
            if (value != null) DelayPublishingOpenUntilDate = value;
            
            value = reader.GetAttribute("DelayPublishingByDays");
            if (value != null) DelayPublishingByDays = int.Parse(value);
            
            value = reader.GetAttribute("DelayPublishingOpenForDays");
            if (value != null) DelayPublishingOpenForDays = int.Parse(value);

            // The nested questionnaire reads from the current position, so this call has to come
            // after every attribute read on this element.
            this._questionare.ReadXml(reader);
        }
        
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteStartElement("FollowUp");
            // All attributes must be written before the nested questionnaire below, because an
            // XmlWriter accepts attributes only until element content starts.
            writer.WriteAttributeString("Activated", this.Activated.ToString());

            writer.WriteAttributeString("IncludeResultsInParentChecklist", this.IncludeResultsInParentChecklist.ToString());
            writer.WriteAttributeString("IncludeResultsAfterStepId", this.IncludeResultsAfterStepId.ToString());
            writer.WriteAttributeString("CanCancelFollowup", this.CanCancelFollowup.ToString());

            // Endpoint delayed publishing
            writer.WriteAttributeString("UseDelayedPublishing", UseDelayedPublishing.ToString());
            writer.WriteAttributeString("DelayPublishingBySeconds", DelayPublishingBySeconds.ToString());
            writer.WriteAttributeString("DelayPublishingOpenForSeconds", DelayPublishingOpenForSeconds.ToString());

            // The name and the target id are left out when null or empty. On reading, a missing
            // attribute leaves the property unchanged.
            if (!String.IsNullOrEmpty(this.FollowUpQuestionareName))
                writer.WriteAttributeString("FollowUpQuestionareName", FollowUpQuestionareName);
            writer.WriteAttributeString("FollowUpQuestionareId", this.FollowUpQuestionareId.ToString());
            // The publish scope is written as its integer value and cast back from int.Parse on
            // reading.
            writer.WriteAttributeString("PublishScope", ((int)this.PublishScope).ToString());
            if (!string.IsNullOrEmpty(this.FollowUpTargetId))
                writer.WriteAttributeString("FollowUpTargetId", this.FollowUpTargetId);
            writer.WriteAttributeString("FollowUpType", ((int) FollowUpType).ToString());
            
            writer.WriteAttributeString("DelayPublishingOpenForDays", DelayPublishingOpenForDays.ToString());
            writer.WriteAttributeString("DelayPublishingByDays", DelayPublishingByDays.ToString());
            // The date strings are left out only when null, so an empty string is still written.
            if(DelayPublishingUntilDate != null) writer.WriteAttributeString("DelayPublishingUntilDate", DelayPublishingUntilDate.ToString());
            if(DelayPublishingOpenUntilDate != null) writer.WriteAttributeString("DelayPublishingOpenUntilDate", DelayPublishingOpenUntilDate.ToString());

            this._questionare.WriteXml(writer);

            // Closes the FollowUp element after the nested questionnaire, matching the start tag
            // written above.
            writer.WriteEndElement();
        }

        /// <summary>
        /// Returns true when publishedName can be given now, and false when the name depends on
        /// values not known until the follow-up is published. publishedName is first set to the raw
        /// FollowUpQuestionareName and keeps that value on every false return, and also when
        /// substitution changes nothing.
        /// </summary>
        public bool PredictPublishedFollowUpName(ref String publishedName, IVariableManager variableManager)
        {
            publishedName = this.FollowUpQuestionareName;
            // Substitution is tried once up front. If the result equals the raw name, nothing was
            // replaced, and the raw name is returned as final.
            var inPublishedName = variableManager.ParseAndReplaceVariables(FollowUpQuestionareName, false);

            // 1) try evaluation at followup publish time
            if (inPublishedName == FollowUpQuestionareName)
            {
                return true;
            }

            // try to see if it will include variables that will result in an empty string
            string[] unknownVariables = new string[] { "Checklist.StartDate" };
            // Each variable found in the raw name is checked in turn, and the first one whose
            // value cannot be settled now makes the method return false. The checks are:
            // Checklist.StartDate; any DateTime. variable; user variables unless the scope is
            // ToCurrentUser; store variables unless the scope is one of the four current-store
            // scopes; and any name the variable manager cannot resolve.
            foreach (string variableName in VariableManager.FindVariableNames(FollowUpQuestionareName))
            {
                // check if variable value is known yet
                if (unknownVariables.Contains(variableName))
                {
                    return false;
                }
                else if (variableName.Contains("DateTime."))
                {
                    // questionare was stored -> the current datetime at this moment will not 
                    // be the same anymore (because it writes it as string format)
                    // the substitution of this variable is pointless since it can never be the same as DateTime.FormatDateTime would
                    return false;
                }
                else if (VariableManager.UserBasedVariables.Contains(variableName) && (PublishScope != FollowUpPublishScope.ToCurrentUser))
                {
                    return false;
                }
                else if (VariableManager.StoreBasedVariables.Contains(variableName) && ((PublishScope != FollowUpPublishScope.CurrentStore) &&
                    (PublishScope != FollowUpPublishScope.AnotherUserCurrentStore) &&
                    (PublishScope != FollowUpPublishScope.OtherUsergroupCurrentStore) &&
                    (PublishScope != FollowUpPublishScope.SameUsergroupsCurrentStore))) // or if we don't publish to a user of any store
                {
                    return false;
                }
                else if (variableManager.ResolveVariableName(variableName) == null)
                {
                    return false;
                }
            }

            // 2) User "IfEmpty" and another variable is empty for example
            {
                // Every variable passed the checks, so the substituted name becomes the published
                // name.
                publishedName = inPublishedName;
                return true;
            }
        }

        /// <summary>
        /// Sets aStartTimeLocal and aEndTimeLocal from the delay values of result.
        /// DelayPublishingByDays and DelayPublishingOpenForDays are added as whole days of seconds
        /// in each offset branch.
        /// </summary>
        public static void UpdateStartEndTimeFromDelayedPublishingValues(DynamicFollowUpQuestionare result, DateTime storeFinishedTimeLocal, ref DateTime aStartTimeLocal, ref DateTime aEndTimeLocal)
        {
            var delayPublishingBySeconds = result.DelayPublishingBySeconds;
            var delayPublishingOpenForSeconds = result.DelayPublishingOpenForSeconds;
            var delayPublishingByDays = result.DelayPublishingByDays;
            var delayPublishingOpenForDays = result.DelayPublishingOpenForDays;

            // Defaults are a start at the finish time and an end two hours later. Each default is
            // kept only when its delay value matches none of the branches below.
            aStartTimeLocal = storeFinishedTimeLocal;
            aEndTimeLocal = storeFinishedTimeLocal.AddHours(2); // arbitrary hard-coded end time

            // handle delayed publishing after x seconds
            if (delayPublishingBySeconds >= 0)
            {   // publish within X seconds after store finished checklist
                // Example: a delay of 600 seconds and 1 day, with a finish at 14:20, gives a start
                // of 14:30 on the next day.
                aStartTimeLocal = storeFinishedTimeLocal
                    .AddSeconds(delayPublishingBySeconds + (delayPublishingByDays * 24 * 60 * 60));
            }
            else if (-delayPublishingBySeconds >= 100000 && -delayPublishingBySeconds < 200000)
            {   // publish after specific time of day
                // The C# remainder keeps the sign of the dividend, so -103600 % 200000 % 100000 is
                // -3600, and Math.Abs gives 3600. A finish at 14:20 then gives 15:20, which the
                // DateTime built from year to hour truncates to 15:00.
                var localSeconds = Math.Abs((delayPublishingBySeconds % 200000) % 100000);
                var localPublishDate = storeFinishedTimeLocal.AddSeconds(localSeconds + (delayPublishingByDays * 24 * 60 * 60));
                aStartTimeLocal = new DateTime(localPublishDate.Year, localPublishDate.Month, localPublishDate.Day,
                localPublishDate.Hour, 0, 0);
            }
            else if (-delayPublishingBySeconds >= 200000 && -delayPublishingBySeconds < 300000)
            {   // publish at exactly a specified time
                // Here the decoded value is seconds after midnight, so -243200 gives 43200, which
                // is noon. If the finish is already past that time of day, the start is noon on
                // the next day; otherwise it is noon on the same day. Any whole days are added on
                // top.
                var hour = Math.Abs((delayPublishingBySeconds % 200000) % 100000);
                if (storeFinishedTimeLocal.TimeOfDay.TotalSeconds > hour)
                {
                    aStartTimeLocal = storeFinishedTimeLocal.Date.AddDays(1).AddSeconds(hour + (delayPublishingByDays * 24 * 60 * 60));
                }
                else
                {
                    aStartTimeLocal = storeFinishedTimeLocal.Date.AddSeconds(hour +
                        (delayPublishingByDays * 24 * 60 * 60));
                }
            }
            else if (delayPublishingBySeconds <= 300000 && !String.IsNullOrEmpty(result.DelayPublishingUntilDate))
            {   // publish at the exact date
                // Reached for any other negative delay that has a non-empty until-date. This
                // covers values from -1 to -99999 and values of -300000 or less, and the date text
                // is parsed into the start.
                DateTime.TryParse(result.DelayPublishingUntilDate, out aStartTimeLocal);
            }

            // handle delayed endtime X seconds after delayed start time
            if (delayPublishingOpenForSeconds >= 0)
            {
                // End offsets are measured from the start just computed, not from the finish time,
                // so this block must run after the start is set.
                aEndTimeLocal = aStartTimeLocal.AddSeconds(delayPublishingOpenForSeconds + (delayPublishingOpenForDays * 24 * 60 * 60));
            }
            else if (-delayPublishingOpenForSeconds >= 100000 && -delayPublishingOpenForSeconds < 200000)
            {   // end at the whole hour after the given time relative to the start
                // Uses the same decoding as for the start. For example, -107200 gives 7200
                // seconds, so a start of 09:30 gives an end of 11:30, truncated to 11:00.
                var localSeconds = Math.Abs((delayPublishingOpenForSeconds % 200000) % 100000);
                var localEndDate = aStartTimeLocal.AddSeconds(localSeconds + (delayPublishingOpenForDays * 24 * 60 * 60));
                aEndTimeLocal = new DateTime(localEndDate.Year, localEndDate.Month, localEndDate.Day,
                localEndDate.Hour, 0, 0);
            }
            else if (-delayPublishingOpenForSeconds >= 200000 && -delayPublishingOpenForSeconds < 300000)
            {   // publish at exactly a specified time
                // Again seconds after midnight, this time compared with the start's time of day. A
                // start at 18:00 with -236000 (which decodes to 36000, or 10:00) ends at 10:00 the
                // next day.
                var hour = Math.Abs((delayPublishingOpenForSeconds % 200000) % 100000);
                if (aStartTimeLocal.TimeOfDay.TotalSeconds > hour)
                {
                    aEndTimeLocal = aStartTimeLocal.Date.AddDays(1).AddSeconds(hour + (delayPublishingOpenForDays * 24 * 60 * 60));
                }
                else
                {
                    aEndTimeLocal = aStartTimeLocal.Date.AddSeconds(hour +
                        (delayPublishingOpenForDays * 24 * 60 * 60));
                }
            }
            else if (delayPublishingOpenForSeconds <= 300000 && !String.IsNullOrEmpty(result.DelayPublishingOpenUntilDate))
            {   // publish at the exact date
                // Any other negative open value with a non-empty open-until date uses that date as
                // the end. Without such a date, the two-hour default stays.
                DateTime.TryParse(result.DelayPublishingOpenUntilDate, out aEndTimeLocal);
            }
        }
    }
}
