/*
 * Lists duration units from Minute to Year for publishing rules.
 */
namespace Cosmos.Questionare.PublishingRules
{
    public enum DurationTypes
    {
        Minute,
        Hour,
        Day,
        Week,
        Month,
        Year,
    }
}
