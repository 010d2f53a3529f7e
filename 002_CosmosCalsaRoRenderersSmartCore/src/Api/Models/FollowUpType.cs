namespace Cosmos.CalsaRo.Api.Models
{
    /// <summary>
    /// Values of the integer follow-up type a candidate carries and a local checklist stores.
    /// </summary>
    public static class FollowUpType
    {
        public const int None = 0;
        public const int AsCandidateLooping = 1;
    }
}
