/*
 * Registers the available publishing rule types and creates rule instances from their unique ids.
 * A static constructor builds one shared instance, exposed through Current. The instance
 * constructor adds the same entries to three dictionaries, keyed by display name, unique id and
 * assembly-qualified type name. GetUniqueIdForType maps a rule object's type back to its id, and
 * CreateRuleFromUniqueId goes the other way by reflection, so the two round-trip for every
 * registered entry.
 */
using System;
using System.Collections.Generic;
using Cosmos.Questionare.PublishingRules;

namespace Cosmos.Questionare
{
    public class AvailablePublishingRuleManager
    {
        /// <summary>
        /// Runs once, before the class is first used. If the instance constructor throws, for
        /// example on a duplicate key, every later use of this class throws
        /// TypeInitializationException.
        /// </summary>
        static AvailablePublishingRuleManager()
        {
            _current = new AvailablePublishingRuleManager();
        }

        /// <summary>
        /// Public, so callers can also build separate instances with their own dictionaries; only
        /// Current is shared.
        /// </summary>
        public AvailablePublishingRuleManager()
        {
            _itemsByFriendlyName = new Dictionary<string, AvailablePublishingRuleItem>();
            _itemsByUniqueId = new Dictionary<string, AvailablePublishingRuleItem>();
            _itemsByRuleType = new Dictionary<string, AvailablePublishingRuleItem>();

            AvailablePublishingRuleItem item;

            // Each entry is added to all three dictionaries. Dictionary.Add throws
            // ArgumentException on a repeated key, so display names, unique ids and types must
            // each be unique across the entries below.
            item = new AvailablePublishingRuleItem("Specific Users", "SpecificUsers", typeof(SpecificUsers).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailablePublishingRuleItem("Specific Concepts", "SpecificConcepts", typeof(SpecificConcepts).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailablePublishingRuleItem("Schedule", "Schedule", typeof(Schedule).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            // The display name and unique id differ here, so ItemsByFriendlyName needs "User Role"
            // while CreateRuleFromUniqueId needs "SpecificUserRole".
            item = new AvailablePublishingRuleItem("User Role", "SpecificUserRole", typeof(SpecificUserRole).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailablePublishingRuleItem("Everywhere", "Everywhere", typeof(Everywhere).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailablePublishingRuleItem("IncludedQuestionare", "IncludedQuestionare", typeof(IncludedQuestionare).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailablePublishingRuleItem("Recurring", "Recurring", typeof(Recurring).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailablePublishingRuleItem("SpecificUserGroups", "SpecificUserGroups", typeof(SpecificUserGroups).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailablePublishingRuleItem("Users", "Users", typeof(Users).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailablePublishingRuleItem("Stores", "Stores", typeof(Stores).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);

            item = new AvailablePublishingRuleItem("StoreVariable", "StoreVariable", typeof(StoreVariable).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.RuleType, item);
        }

        #region Properties
        public static AvailablePublishingRuleManager Current
        {
            get { return _current; }
        }

        /// <summary>
        /// Returns the live dictionary of the instance, so entries added or removed through it are
        /// seen by every caller of that instance.
        /// </summary>
        public Dictionary<string, AvailablePublishingRuleItem> ItemsByFriendlyName
        {
            get { return _itemsByFriendlyName; }
        }

        public Dictionary<string, AvailablePublishingRuleItem> ItemsByUniqueId
        {
            get { return _itemsByUniqueId; }
        }

        #region Methods

        public string GetUniqueIdForType(Type inType)
        {
            // The type-keyed dictionary has no public property and is read only here. For example,
            // typeof(Schedule) yields "Schedule", and an unregistered type throws
            // KeyNotFoundException.
            return _itemsByRuleType[inType.AssemblyQualifiedName].UniqueId;
        }

        public object CreateRuleFromUniqueId(string inUniqueId)
        {
            // For "Stores", this resolves the stored type name of Stores and calls its public
            // parameterless constructor. A missing id throws KeyNotFoundException. A type that
            // cannot be resolved, or that lacks that constructor, leaves a null that makes the
            // next call throw NullReferenceException.
            var itemType = Type.GetType(_itemsByUniqueId[inUniqueId].RuleType);
            var constructor = itemType.GetConstructor(Type.EmptyTypes);
            return constructor.Invoke(null);
        }

        #endregion Methods

        #endregion Properties

        #region Private Fields

        private static AvailablePublishingRuleManager _current;
        protected Dictionary<string, AvailablePublishingRuleItem> _itemsByFriendlyName;
        protected Dictionary<string, AvailablePublishingRuleItem> _itemsByUniqueId;
        protected Dictionary<string, AvailablePublishingRuleItem> _itemsByRuleType;

        #endregion
    }
}
