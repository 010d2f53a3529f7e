namespace Cosmos.Questionare.Interfaces
{
    /// <summary>
    /// A user group that becomes a variable with its emails under it.
    /// </summary>
    public interface IStoreUserGroupVariableHelper
    {
        string Name { get; }
        string Emails { get; }
    }
}
