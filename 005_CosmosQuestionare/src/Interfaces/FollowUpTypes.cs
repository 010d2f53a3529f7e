namespace Cosmos.Questionare.Interfaces
{
    /// <summary>
    /// The kind of follow-up checklist; stored as its number.
    /// </summary>
    public enum FollowUpTypes
    {
        None = 0,
        FOLLOW_UP = 1,
        RETEST = 2,
        RECHECK = 3,
        FollowUpItemOnly = 4,
        Delayed = 5
    }
}
