/*
 * Holds one registry entry: a display name, the unique id used for lookups and creation, and the
 * assembly-qualified name of the type to instantiate. All three are set once at construction and
 * have no setters.
 */
namespace Cosmos.Questionare
{
    public class AvailableManagerItem
    {
        protected string _friendlyName;
        protected string _uniqueId;
        protected string _itemType;

        public AvailableManagerItem(string inFriendlyName, string inUniqueId, string inItemType)
        {
            _friendlyName = inFriendlyName;
            _uniqueId = inUniqueId;
            _itemType = inItemType;
        }

        #region Properties

        public string FriendlyName
        {
            get { return _friendlyName; }
        }

        public string UniqueId
        {
            get { return _uniqueId; }
        }

        public string ItemType
        {
            get { return _itemType; }
        }

        #endregion
    }
}
