/*
 * Declares a variable whose items are passed, one call each, to a callback.
 */
namespace Cosmos.Questionare
{
    public interface IListVariable
        : IVariable
    {
        void Enumerate(ListVariableEnumeratorCallback inMethod);
    }
}
