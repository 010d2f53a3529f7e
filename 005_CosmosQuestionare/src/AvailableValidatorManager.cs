/*
 * Registers the validator types and, through AvailableManagerBase, creates validator instances
 * from a display name or unique id. The base constructor allocates the dictionaries before this
 * constructor adds its five entries. A static constructor publishes one shared instance as
 * Current.
 */
using Cosmos.Questionare.Validators;
using System;

namespace Cosmos.Questionare
{
    public class AvailableValidatorManager : AvailableManagerBase
    {
        private static AvailableValidatorManager _current;

        public AvailableValidatorManager()
            : base()
        {
            AvailableManagerItem item;

            // Each entry goes into all three dictionaries. A repeated key throws ArgumentException
            // during static initialization, and every later use of the class then fails.
            item = new AvailableManagerItem("Text Validator", "TextValidator", typeof(TextValidator).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);

            // The display name and id differ: CreateItemFromFriendlyName("Whole Number Validator")
            // resolves the id "IntegerValidator" and returns a new IntegerValidator.
            item = new AvailableManagerItem("Whole Number Validator", "IntegerValidator", typeof(IntegerValidator).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);

            item = new AvailableManagerItem("Fractional Number Validator", "DecimalValidator", typeof(DecimalValidator).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);

            item = new AvailableManagerItem("Mandatory Validator", "MandatoryValidator", typeof(MandatoryValidator).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);

            item = new AvailableManagerItem("DateTime Validator", "DateTimeValidator", typeof(DateTimeValidator).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);
        }

        #region Static Constructor

        /// <summary>
        /// Runs once before first use. An exception here resurfaces as TypeInitializationException
        /// on each later access.
        /// </summary>
        static AvailableValidatorManager()
        {
            _current = new AvailableValidatorManager();
        }
        #endregion Static Constructor

        #region Properties

        public static AvailableValidatorManager Current { get { return _current; } }

        #endregion
    }
}
