/*
 * Lists publish scopes with explicit, non-contiguous values; ToCurrentUser aliases CurrentUser, so
 * both equal zero.
 */
namespace Cosmos.Questionare.QuestionareResults
{
    public enum FollowUpPublishScope
    {
        CurrentUser = 0,
        CurrentStore = 1,
        CurrentConcept = 2,
        Everywhere = 8,
        AnotherUserCurrentStore = 10,
        OtherUsergroupCurrentStore = 11,
        SameUsergroupsCurrentStore = 12,
        ToCurrentUser = CurrentUser
    }
}
