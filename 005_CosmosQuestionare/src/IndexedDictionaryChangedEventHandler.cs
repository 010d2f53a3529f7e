/*
 * Delegate signature used by the indexed dictionary's ItemAdded and ItemRemoved events.
 */
namespace Cosmos.Questionare
{
    public delegate void IndexedDictionaryChangedEventHandler(object sender, IndexDictionaryChangedArgs e);
}
