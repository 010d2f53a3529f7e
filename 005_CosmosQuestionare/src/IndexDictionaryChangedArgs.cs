/*
 * Event arguments holding the indexed-dictionary item that a change concerns.
 */
namespace Cosmos.Questionare
{
	public class IndexDictionaryChangedArgs
	{
		IIndexedDictionaryItem Item { get; set; }

		public IndexDictionaryChangedArgs(IIndexedDictionaryItem inItem)
		{
			this.Item = inItem;
		}
	}
}
