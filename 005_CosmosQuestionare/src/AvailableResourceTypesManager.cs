/*
 * Registers the resource data types a questionare can be built from, such as question kinds,
 * answer lists, steps and reporting category lists. Lookup and creation are inherited from
 * AvailableManagerBase. The base constructor runs first and allocates the three dictionaries; this
 * constructor then adds each entry to all three, keyed by display name, unique id and
 * assembly-qualified type name. A static constructor builds one shared instance for Current, and
 * CreateItemFromFriendlyName or CreateItemFromUniqueId on it returns a new instance of the
 * registered type.
 */
using Cosmos.Questionare.ResourceDataTypes;
using System.Collections.Generic;

namespace Cosmos.Questionare
{
    public class AvailableResourceTypesManager : AvailableManagerBase
    {
        /// <summary>
        /// Set once by the static constructor; nothing else in this class assigns it.
        /// </summary>
        private static AvailableResourceTypesManager _current;

        /// <summary>
        /// Each block below adds one entry to all three base dictionaries. Dictionary.Add throws
        /// ArgumentException on a repeated display name, unique id or type, which would fail the
        /// static constructor and every later use of the class.
        /// </summary>
        public AvailableResourceTypesManager()
            : base()
        {
            AvailableManagerItem item;

            item = new AvailableManagerItem("Free Text Question", "FreeTextQuestion",
                typeof(FreeTextQuestionareQuestion).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);

            item = new AvailableManagerItem("Multi Choice Question", "MultiChoiceQuestion",
                typeof(MultiChoiceQuestionareQuestion).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);

            item = new AvailableManagerItem("Multi Answer Multi Choice", "MultiAnswerMultiChoiceQuestion",
                typeof(MultiAnswerQuestionareQuestion).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);


            item = new AvailableManagerItem("Temp Probe", "TempProbeQuestion",
                typeof(TemperatureProbeQuestionareQuestion).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);

            item = new AvailableManagerItem("Oil Quality Probe", "OilQualityQuestion",
                typeof(OilQualityQuestionareQuestion).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);

            // The display name, id and type differ in wording here.
            // CreateItemFromFriendlyName("Microsoft Tag") and
            // CreateItemFromUniqueId("MicrosoftTag") both create a QuerystringQuestionareQuestion.
            item = new AvailableManagerItem("Microsoft Tag", "MicrosoftTag",
                typeof(QuerystringQuestionareQuestion).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);

            item = new AvailableManagerItem("Include Checklists", "IncludeChecklists",
                typeof(IncludeChecklistQuestionareQuestion).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);

            item = new AvailableManagerItem("Information", "Information",
                typeof(InformationQuestionareQuestion).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);

            // Not every entry is a question. This one, and the entries for steps, global resource
            // links and reporting categories, register other data types under the same scheme.
            item = new AvailableManagerItem("Answer List", "AnswerList",
                typeof(AnswerListData).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);

            // The display name and unique id are both "Step", so
            // CreateItemFromFriendlyName("Step") looks up "Step", resolves QuestionareStep and
            // calls its public parameterless constructor.
            item = new AvailableManagerItem("Step", "Step",
                typeof(QuestionareStep).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);

            item = new AvailableManagerItem("Link To Global Resource", "LinkToGlobalResource",
                typeof(GlobalResourceData).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);
            
            item = new AvailableManagerItem("Reporting Categories", "ReportingCategoryList",
                typeof(ReportingCategoryList).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);

            item = new AvailableManagerItem("Barcode Question", "BarcodeQuestion",
               typeof(BarcodeQuestionareQuestion).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);


            // The unique id "ComputedAnswerQuestion" differs from the display name "Computed
            // Question"; lookups by id need the former.
            item = new AvailableManagerItem("Computed Question", "ComputedAnswerQuestion",
               typeof(ComputedAnswerQuestionareQuestion).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);


            item = new AvailableManagerItem("Stopwatch Question", "StopwatchQuestion",
               typeof(StopwatchQuestionareQuestion).AssemblyQualifiedName);
            _itemsByFriendlyName.Add(item.FriendlyName, item);
            _itemsByUniqueId.Add(item.UniqueId, item);
            _itemsByRuleType.Add(item.ItemType, item);

        }

        #region Static Constructor

        /// <summary>
        /// Runs once before the first use of the class. An exception from the instance constructor
        /// surfaces as TypeInitializationException on every later access.
        /// </summary>
        static AvailableResourceTypesManager()
        {
            _current = new AvailableResourceTypesManager();
        }
        #endregion Static Constructor

        #region Properties

        /// <summary>
        /// Returns the one shared instance. Its dictionaries are the live base fields, so changes
        /// made through its properties are visible to every caller.
        /// </summary>
        public static AvailableResourceTypesManager Current { get { return _current; } }

        #endregion
    }
}
