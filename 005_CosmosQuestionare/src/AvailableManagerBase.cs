/*
 * Keeps a registry of creatable types in three dictionaries, keyed by display name, by unique id
 * and by assembly-qualified type name, and creates instances by reflection. The base constructor
 * allocates the dictionaries, and subclass constructors then fill all three. Creation goes from
 * display name to unique id to type name to a public parameterless constructor.
 */
using System;
using System.Collections.Generic;

namespace Cosmos.Questionare
{
    public class AvailableManagerBase
    {
        protected Dictionary<string, AvailableManagerItem> _itemsByFriendlyName;
        protected Dictionary<string, AvailableManagerItem> _itemsByUniqueId;
        protected Dictionary<string, AvailableManagerItem> _itemsByRuleType;


        public AvailableManagerBase()
        {
            _itemsByFriendlyName = new Dictionary<string, AvailableManagerItem>();
            _itemsByUniqueId = new Dictionary<string, AvailableManagerItem>();
            _itemsByRuleType = new Dictionary<string, AvailableManagerItem>();
        }
        #region Properties

        public Dictionary<string, AvailableManagerItem> ItemsByFriendlyName
        {
            get { return _itemsByFriendlyName; }
        }

        public Dictionary<string, AvailableManagerItem> ItemsByUniqueId
        {
            get { return _itemsByUniqueId; }
        }

        public Dictionary<string, AvailableManagerItem> ItemsByType
        {
            get { return _itemsByRuleType; }
        }

        #region Methods

        public string GetUniqueIdForType(Type inType)
        {
            // Needs the exact assembly-qualified name, assembly version included. A subclass of a
            // registered type is not matched and throws KeyNotFoundException.
            return _itemsByRuleType[inType.AssemblyQualifiedName].UniqueId;
        }

        public object CreateItemFromFriendlyName(string inFriendlyName)
        {
            return CreateItemFromUniqueId(_itemsByFriendlyName[inFriendlyName].UniqueId);
        }

        public object CreateItemFromUniqueId(string inUniqueId)
        {
            var itemType = Type.GetType(_itemsByUniqueId[inUniqueId].ItemType);
            // Returns null when the type has no public parameterless constructor, and Invoke on
            // that null then throws NullReferenceException.
            var constructor = itemType.GetConstructor(Type.EmptyTypes);
            return constructor.Invoke(null);
        }

        #endregion Methods

        #endregion Properties

    }
}
