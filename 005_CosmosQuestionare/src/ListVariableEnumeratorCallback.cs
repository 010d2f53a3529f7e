/*
 * Callback that IListVariable.Enumerate invokes, receiving the current item as object.
 */
namespace Cosmos.Questionare
{
    public delegate void ListVariableEnumeratorCallback(object inCurrentItem);
}
