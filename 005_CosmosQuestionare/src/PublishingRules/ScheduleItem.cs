/*
 * Holds one publishing schedule entry: a date range, daily start and end times, an out-of-schedule
 * end time, seven weekday flags and an enabled switch, plus cron strings and a duration. Each
 * settable schedule property raises PropertyChanged on assignment so bound views refresh. WriteXml
 * stores the item as attributes on the current element, and ReadXml restores them. ReadXml
 * rebuilds the start and end cron strings from the time and weekday flags when the type is
 * "Simple", or when a stored cron string is empty or a wildcard placeholder. GetActiveDays turns
 * the flags into a day list, which CronStringFromSimpleSettings formats into a six-field string of
 * seconds, minutes, hours, day of month, month and day of week.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Cosmos.Questionare.PublishingRules
{
    public class ScheduleItem : INotifyPropertyChanged, IXmlSerializable
    {
        #region Fields

        private DateTime _startDate;
        private DateTime _endDate;
        /// <summary>
        /// Cron strings use only the hour, minute and second of the time fields; their date part is
        /// written to XML but not otherwise used in this class.
        /// </summary>
        private DateTime _startTime;
        private DateTime _endTime;
        private DateTime _outOfScheduleEndTime;
        private bool _onMonday;
        private bool _onTuesday;
        private bool _onWednesday;
        private bool _onThursday;
        private bool _onFriday;
        private bool _onSaturday;
        private bool _onSunday;
        private bool _enabled;

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Constructor

        /// <summary>
        /// New items start enabled, with a range from today's midnight to the midnight seven days
        /// later; the weekday flags start false and the time fields at DateTime.MinValue.
        /// </summary>
        public ScheduleItem()
        {
            StartDate = DateTime.Now.Date;
            EndDate = DateTime.Now.Date.AddDays(7);
            Enabled = true;
        }

        #endregion

        /// <summary>
        /// This fires on every assignment, even when the new value equals the old one; with no
        /// subscribers, as during construction, nothing is raised.
        /// </summary>
        protected void RaisePropertyChanged(string inProperty)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(inProperty));
            }
        }

        #region Properties

        /// <summary>
        /// On read, a missing Type becomes "Simple", and a Simple item has both cron strings
        /// regenerated from StartTime, EndTime and the weekday flags, so any stored cron text is
        /// discarded for it.
        /// </summary>
        public string Type { get; set; }

        public string StartCronDetails { get; set; }

        public string EndCronDetails { get; set; }

        /// <summary>
        /// DurationType and DurationValue are always written but read back only for items whose
        /// Type is not "Simple".
        /// </summary>
        public DurationTypes DurationType { get; set; }

        public int DurationValue { get; set; }

        public Guid Id { get; set; }

        public DateTime StartDate
        {
            get { return _startDate; }
            set
            {
                _startDate = value;
                RaisePropertyChanged("StartDate");
            }
        }

        public DateTime EndDate
        {
            get { return _endDate; }
            set
            {
                _endDate = value;
                RaisePropertyChanged("EndDate");
            }
        }

        public DateTime StartTime
        {
            get { return _startTime; }
            set
            {
                _startTime = value;
                RaisePropertyChanged("StartTime");
            }
        }

        public DateTime EndTime
        {
            get { return _endTime; }
            set
            {
                _endTime = value;
                RaisePropertyChanged("EndTime");
            }
        }

        public DateTime OutOfScheduleEndTime
        {
            get { return _outOfScheduleEndTime; }
            set
            {
                _outOfScheduleEndTime = value;
                RaisePropertyChanged("OutOfScheduleEndTime");
            }
        }

        public bool OnMonday
        {
            get { return _onMonday; }
            set
            {
                _onMonday = value;
                RaisePropertyChanged("OnMonday");
            }
        }

        public bool OnTuesday
        {
            get { return _onTuesday; }
            set
            {
                _onTuesday = value;
                RaisePropertyChanged("OnTuesday");
            }
        }

        public bool OnWednesday
        {
            get { return _onWednesday; }
            set
            {
                _onWednesday = value;
                RaisePropertyChanged("OnWednesday");
            }
        }

        public bool OnThursday
        {
            get { return _onThursday; }
            set
            {
                _onThursday = value;
                RaisePropertyChanged("OnThursday");
            }
        }

        public bool OnFriday
        {
            get { return _onFriday; }
            set
            {
                _onFriday = value;
                RaisePropertyChanged("OnFriday");
            }
        }

        public bool OnSaturday
        {
            get { return _onSaturday; }
            set
            {
                _onSaturday = value;
                RaisePropertyChanged("OnSaturday");
            }
        }

        public bool OnSunday
        {
            get { return _onSunday; }
            set
            {
                _onSunday = value;
                RaisePropertyChanged("OnSunday");
            }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                RaisePropertyChanged("Enabled");
            }
        }

        #endregion

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads only attributes of the current element.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // An empty or missing date leaves StartDate and EndDate at their existing values,
            // which for a newly constructed item are the constructor's defaults.
            if (!String.IsNullOrEmpty(reader.GetAttribute("StartDate")))
            {
                StartDate = DateTime.Parse(reader.GetAttribute("StartDate"));
            }
            if (!String.IsNullOrEmpty(reader.GetAttribute("EndDate")))
            {
                EndDate = DateTime.Parse(reader.GetAttribute("EndDate"));
            }

            // Unlike the dates, these attributes are required: a missing attribute comes back as
            // null, and DateTime.Parse and Boolean.Parse throw on null.
            StartTime = DateTime.Parse(reader.GetAttribute("StartTime"));
            EndTime = DateTime.Parse(reader.GetAttribute("EndTime"));
            OutOfScheduleEndTime = DateTime.Parse(reader.GetAttribute("OutOfScheduleEndTime"));
            OnSunday = Boolean.Parse(reader.GetAttribute("OnSunday"));
            OnMonday = Boolean.Parse(reader.GetAttribute("OnMonday"));
            OnTuesday = Boolean.Parse(reader.GetAttribute("OnTuesday"));
            OnWednesday = Boolean.Parse(reader.GetAttribute("OnWednesday"));
            OnThursday = Boolean.Parse(reader.GetAttribute("OnThursday"));
            OnFriday = Boolean.Parse(reader.GetAttribute("OnFriday"));
            OnSaturday = Boolean.Parse(reader.GetAttribute("OnSaturday"));
            Enabled = Boolean.Parse(reader.GetAttribute("Enabled"));

            Type = reader.GetAttribute("Type") ?? "Simple";

            // The weekday flags must be loaded before this call, because this day list feeds every
            // regenerated cron string below.
            var days = GetActiveDays();

            if (Type == "Simple")
            {
                StartCronDetails = CronStringFromSimpleSettings(StartTime, null, days);
                EndCronDetails = CronStringFromSimpleSettings(EndTime, null, days);
            }
            else
            {
                StartCronDetails = reader.GetAttribute("StartCronDetails");

                // An empty value or the five-field all-wildcard text counts as unset and is
                // replaced by a string built from the time and active days.
                if (string.IsNullOrEmpty(StartCronDetails) || StartCronDetails == "* * * * *")
                {
                    StartCronDetails = CronStringFromSimpleSettings(StartTime, null, days);
                }

                EndCronDetails = reader.GetAttribute("EndCronDetails");

                if (string.IsNullOrEmpty(EndCronDetails) || EndCronDetails == "* * * * *")
                {
                    EndCronDetails = CronStringFromSimpleSettings(EndTime, null, days);
                }

                // WriteXml stores the enum as its integer, for example "2", and Enum.Parse accepts
                // that numeric text as well as a member name.
                if (reader.GetAttribute("DurationType") != null)
                {
                    DurationType = (DurationTypes)Enum.Parse(typeof(DurationTypes), reader.GetAttribute("DurationType"));
                }

                if (reader.GetAttribute("DurationValue") != null)
                {
                    DurationValue = int.Parse(reader.GetAttribute("DurationValue"));
                }
            }
        }

        /// <summary>
        /// Write schedule item to XML.
        /// </summary>
        /// <param name="writer">The XML writer.</param>
        public void WriteXml(XmlWriter writer)
        {
            // Quoted separators keep the pattern culture-neutral, so 2:05 pm is written as
            // yyyy-MM-ddT14:05:00; no offset or time zone is stored.
            writer.WriteAttributeString("StartDate", StartDate.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss"));
            writer.WriteAttributeString("EndDate", EndDate.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss"));
            writer.WriteAttributeString("StartTime", StartTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss"));
            writer.WriteAttributeString("EndTime", EndTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss"));
            writer.WriteAttributeString("OutOfScheduleEndTime", OutOfScheduleEndTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss"));

            // bool.ToString gives "True" or "False", which Boolean.Parse reads back without regard
            // to case.
            writer.WriteAttributeString("OnSunday", OnSunday.ToString());
            writer.WriteAttributeString("OnMonday", OnMonday.ToString());
            writer.WriteAttributeString("OnTuesday", OnTuesday.ToString());
            writer.WriteAttributeString("OnWednesday", OnWednesday.ToString());
            writer.WriteAttributeString("OnThursday", OnThursday.ToString());
            writer.WriteAttributeString("OnFriday", OnFriday.ToString());
            writer.WriteAttributeString("OnSaturday", OnSaturday.ToString());

            writer.WriteAttributeString("Enabled", Enabled.ToString());



            // Null strings are left out; on read, a missing Type becomes "Simple" and missing cron
            // strings are rebuilt.
            if (Type != null)
            {
                writer.WriteAttributeString("Type", Type.ToString());
            }
            if (StartCronDetails != null)
            {
                writer.WriteAttributeString("StartCronDetails", StartCronDetails.ToString());
            }
            if (EndCronDetails != null)
            {
                writer.WriteAttributeString("EndCronDetails", EndCronDetails.ToString());
            }

            writer.WriteAttributeString("DurationType", ((int)DurationType).ToString());
            writer.WriteAttributeString("DurationValue", DurationValue.ToString());
        }

        #endregion

        /// <summary>
        /// Days come back in DayOfWeek order from Sunday to Saturday; when no flag is set, the list
        /// is empty.
        /// </summary>
        public List<DayOfWeek> GetActiveDays()
        {
            var activeDays = new List<DayOfWeek>();
            if (OnSunday)
            {
                activeDays.Add(DayOfWeek.Sunday);
            }
            if (OnMonday)
            {
                activeDays.Add(DayOfWeek.Monday);
            }
            if (OnTuesday)
            {
                activeDays.Add(DayOfWeek.Tuesday);
            }
            if (OnWednesday)
            {
                activeDays.Add(DayOfWeek.Wednesday);
            }
            if (OnThursday)
            {
                activeDays.Add(DayOfWeek.Thursday);
            }
            if (OnFriday)
            {
                activeDays.Add(DayOfWeek.Friday);
            }
            if (OnSaturday)
            {
                activeDays.Add(DayOfWeek.Saturday);
            }
            return activeDays;
        }

        /// <summary>
        /// For 09:30:00 with Monday and Wednesday active and no date, this gives "0 30 9 ? *
        /// MON,WED". With all seven days it gives "0 30 9 * * ?". With a date whose Day is 5 and
        /// Month is 6, the day list is ignored and the result is "0 30 9 5 6 ?".
        /// </summary>
        public static string CronStringFromSimpleSettings(DateTime time, DateTime? date, List<DayOfWeek> activeDays)
        {
            var returnedValue = new StringBuilder();
            returnedValue.AppendFormat("{0} {1} {2}", time.Second, time.Minute, time.Hour);

            // A date pins the day of month and the month, and it takes precedence over the day
            // list. Without a date, all seven days use "*" for day of month, and any smaller set
            // uses "?" so the day-of-week field decides.
            if (date != null)
            {
                returnedValue.AppendFormat(" {0} {1}", date.Value.Day, date.Value.Month);
            }
            else if (activeDays.Count == 7)
            {
                returnedValue.Append(" * *");
            }
            else
            {
                returnedValue.Append(" ? *");
            }

            // Day names are emitted Monday first, whatever the order of the list. An empty list
            // with no date writes "*" here, giving for example "0 30 9 ? * *".
            if (date == null && activeDays.Count != 7)
            {
                var days = new List<string>();
                if (activeDays.Contains(DayOfWeek.Monday))
                {
                    days.Add("MON");
                }
                if (activeDays.Contains(DayOfWeek.Tuesday))
                {
                    days.Add("TUE");
                }
                if (activeDays.Contains(DayOfWeek.Wednesday))
                {
                    days.Add("WED");
                }
                if (activeDays.Contains(DayOfWeek.Thursday))
                {
                    days.Add("THU");
                }
                if (activeDays.Contains(DayOfWeek.Friday))
                {
                    days.Add("FRI");
                }
                if (activeDays.Contains(DayOfWeek.Saturday))
                {
                    days.Add("SAT");
                }
                if (activeDays.Contains(DayOfWeek.Sunday))
                {
                    days.Add("SUN");
                }
                returnedValue.AppendFormat(" {0}", days.Count == 0 ? "*" : String.Join(",", days.ToArray()));
            }
            else
            {
                // The "?" day-of-week marker is used whenever day of month is already set, either
                // by a date or by "*" for all seven days.
                returnedValue.Append(" ?");
            }

            return returnedValue.ToString();
        }
    }
}
