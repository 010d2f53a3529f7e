/*
 * Checks CronExpression on six-field expressions, seconds first, with ? in the unused day field.
 * IsTimeBetweenCronTriggerAndDuration asks whether a time falls within a number of minutes after a
 * trigger. CalculateScheduleWindow gives the current or last window, bounded by a start trigger
 * and either a duration or an end trigger.
 */
using System;
using GarriRa;
using Xunit;

namespace CalsaRo.Tests.GarriRa
{
    public class CronExpressionTests
    {
        // 2024-05-13 is a Monday.
        static DateTime At(int day, int hour, int minute = 0) => new DateTime(2024, 5, day, hour, minute, 0);

        [Fact]
        public void AdvancedScheduleIsDueForTheDurationAfterItsTrigger()
        {
            // The form ScheduleItem builds for 09:00 on Mondays and Wednesdays, due for two hours.
            var start = new CronExpression("0 0 9 ? * MON,WED");

            // The 15th is a Wednesday: 10:30 is 90 minutes after the 09:00 trigger, inside 120.
            // 11:00 is exactly 120 minutes after and already outside. The 14th is a Tuesday, with
            // no trigger.
            Assert.True(CronExpression.IsTimeBetweenCronTriggerAndDuration(At(15, 10, 30), start, 120));
            Assert.False(CronExpression.IsTimeBetweenCronTriggerAndDuration(At(15, 11), start, 120));
            Assert.False(CronExpression.IsTimeBetweenCronTriggerAndDuration(At(14, 10), start, 120));

            Assert.True(CronExpression.CalculateScheduleWindow(120, start, start, At(15, 10, 30), out var from, out var to));
            Assert.Equal(At(15, 9), from.Value.DateTime);
            Assert.Equal(At(15, 11), to.Value.DateTime);
        }

        [Theory]
        [InlineData("0 10/20 8-10 ? * *", 15, 10, 50, true)]
        [InlineData("0 10/20 8-10 ? * *", 15, 10, 40, false)]
        [InlineData("0 10/20 8-10 ? * *", 15, 11, 10, false)]
        [InlineData("0 0 9 ? * MON-WED,FRI", 16, 9, 0, false)]
        [InlineData("0 0 9 ? * MON-WED,FRI", 17, 9, 0, true)]
        [InlineData("0 0 9 ? * 4", 15, 9, 0, true)]
        [InlineData("0 0 9 15 MAY ?", 15, 9, 0, true)]
        [InlineData("0 0 9 15 * ?", 16, 9, 0, false)]
        public void FieldsSelectTheTriggerMinutes(string cron, int day, int hour, int minute, bool fires)
        {
            // A one-minute duration makes each case true only at a trigger minute. "10/20" gives
            // minutes 10, 30 and 50, so 10:50 fires, 10:40 does not, and 11:10 lies outside hours
            // 8-10. Day 4 firing on Wednesday the 15th shows that day-of-week numbers start with
            // Sunday as 1.
            Assert.Equal(fires, CronExpression.IsTimeBetweenCronTriggerAndDuration(At(day, hour, minute), new CronExpression(cron), 1));
        }

        [Theory]
        [InlineData("* * * * *")]
        [InlineData("0 60 * * * ?")]
        [InlineData("0 0 9 ? * XYZ")]
        [InlineData("0 0 9-7 * * ?")]
        public void MalformedExpressionsAreRejected(string cron)
        {
            // In order: only five fields, minute 60 out of range, an unknown day name, and an hour
            // range running backwards.
            Assert.Throws<FormatException>(() => new CronExpression(cron));
        }

        [Fact]
        public void WindowWithoutDurationEndsAtTheNextEndTrigger()
        {
            var start = new CronExpression("0 0 9 ? * MON");
            var end = new CronExpression("0 0 17 ? * FRI");

            // Noon on the 16th, a Thursday, lies between Monday's 09:00 start and Friday's 17:00
            // end.
            Assert.True(CronExpression.CalculateScheduleWindow(null, start, end, At(16, 12), out var from, out var to));
            Assert.Equal(At(13, 9), from.Value.DateTime);
            Assert.Equal(At(17, 17), to.Value.DateTime);

            // After the window closes the last window is still given, for its end date.
            Assert.False(CronExpression.CalculateScheduleWindow(null, start, end, At(18, 12), out from, out to));
            Assert.Equal(At(17, 17), to.Value.DateTime);
        }

        [Fact]
        public void ExpressionThatNeverFiresGivesNoWindow()
        {
            // The 30th of February never comes, so there is no trigger at all and both window ends
            // stay null.
            var never = new CronExpression("0 0 9 30 FEB ?");

            Assert.False(CronExpression.IsTimeBetweenCronTriggerAndDuration(At(15, 9), never, 60));
            Assert.False(CronExpression.CalculateScheduleWindow(null, never, never, At(15, 9), out var from, out var to));
            Assert.Null(from);
            Assert.Null(to);
        }
    }
}
