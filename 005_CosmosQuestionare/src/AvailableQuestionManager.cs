/*
 * Holds a registry of question types, each recorded as a display name, an id, an
 * assembly-qualified type name and a map of control type names by group. The constructor registers
 * twelve built-in entries through Add, which indexes each entry by name, id and type name and
 * marks the name-sorted list for re-sorting. Lookups and factory methods then use these indexes to
 * map a Type to its id or name, or to build a question or control by reflection from the stored
 * type names.
 */
using System;
using System.Collections.Generic;

namespace Cosmos.Questionare
{
	/// <summary>
	/// Orders items by FriendlyName with string.CompareTo, which is culture-sensitive and throws if
	/// x has a null FriendlyName.
	/// </summary>
	public class AvailableQuestionItemComparer : IComparer<AvailableQuestionItem>
	{
		public int Compare(AvailableQuestionItem x, AvailableQuestionItem y)
		{
			return x.FriendlyName.CompareTo(y.FriendlyName);
		}
	}

	public class AvailableQuestionManager
	{
		/// <summary>
		/// Keys used with AvailableQuestionItem.Controls to choose which control type
		/// CreateQuestionControlFromUniqueId builds.
		/// </summary>
		public const string CONTROL_GROUP_DESIGNER = "designer";
		public const string CONTROL_GROUP_RENDERER = "renderer";
		public const string CONTROL_GROUP_MOBILE = "mobile";

		/// <summary>
		/// Kept in insertion order until SortedByFriendlyName is read, and the flag below records
		/// whether a sort is owed.
		/// </summary>
		protected List<AvailableQuestionItem> _sortedByFriendlyName;
		protected bool _sortedByFriendlyNameInvalid = false;
		protected Dictionary<string, AvailableQuestionItem> _itemsByFriendlyName;
		protected Dictionary<string, AvailableQuestionItem> _itemsByUniqueId;
		protected Dictionary<string, AvailableQuestionItem> _itemsByQuestionType;

		private static AvailableQuestionManager _current;

		/// <summary>
		/// Builds the shared instance once, on first use of the type; the public constructor can
		/// still create further independent instances.
		/// </summary>
		static AvailableQuestionManager()
		{
			_current = new AvailableQuestionManager();
		}

		public static AvailableQuestionManager Current
		{
			get
			{
				return _current;
			}
		}

		/// <summary>
		/// Every built-in entry passes null controls, so each starts with an empty Controls map.
		/// </summary>
		public AvailableQuestionManager()
		{
			_sortedByFriendlyName = new List<AvailableQuestionItem>();
			_itemsByFriendlyName = new Dictionary<string, AvailableQuestionItem>();
			_itemsByQuestionType = new Dictionary<string, AvailableQuestionItem>();
			_itemsByUniqueId = new Dictionary<string, AvailableQuestionItem>();

			Add
				(
					new AvailableQuestionItem
						(
							"Free Text",
							"FreeTextQuestion",
							typeof(FreeTextQuestionareQuestion).AssemblyQualifiedName,
							null)
						);

			Add
				(
					new AvailableQuestionItem
						(
							"Multi Choice",
							"MultiChoiceQuestion",
							typeof(MultiChoiceQuestionareQuestion).AssemblyQualifiedName,
							null)
						);

			Add
				(
					new AvailableQuestionItem
						(
							"Multi Answer Multi Choice",
							"MultiAnswerMultiChoiceQuestion",
							typeof(MultiAnswerQuestionareQuestion).AssemblyQualifiedName,
							null)
						);

			Add
				(
					new AvailableQuestionItem
						(
							"DateTime",
							"DateTimeQuestion",
							typeof(DateTimeQuestionareQuestion).AssemblyQualifiedName,
							null)
						);

			Add
				(
					new AvailableQuestionItem
						(
							"Temp Probe",
							"TempProbeQuestion",
							typeof(TemperatureProbeQuestionareQuestion).AssemblyQualifiedName,
							null)
						);

			Add
				(
					new AvailableQuestionItem
						(
							"Oil Quality Probe",
							"OilQualityQuestion",
							typeof(OilQualityQuestionareQuestion).AssemblyQualifiedName,
							null)
						);

			Add
				(
					new AvailableQuestionItem
						(
							"Barcode",
							"BarcodeQuestion",
							typeof(BarcodeQuestionareQuestion).AssemblyQualifiedName,
							null)
						);

			Add
				(
					new AvailableQuestionItem
						(
							"Microsoft Tag",
							"MicrosoftTag",
							typeof(QuerystringQuestionareQuestion).AssemblyQualifiedName,
							null)
						);

			Add
				(
					new AvailableQuestionItem
						(
							"Include Checklists",
							"IncludeChecklists",
							typeof(IncludeChecklistQuestionareQuestion).AssemblyQualifiedName,
							null)
						);

			Add
				(
					new AvailableQuestionItem
						(
							"Information",
							"Information",
							typeof(InformationQuestionareQuestion).AssemblyQualifiedName,
							null)
						);

			Add
				(
					new AvailableQuestionItem
						(
							"Computed Answer",
							"ComputedAnswerQuestion",
							typeof(ComputedAnswerQuestionareQuestion).AssemblyQualifiedName,
							null)
						);

			Add
				(
					new AvailableQuestionItem
						(
							"Stopwatch",
							"StopwatchQuestion",
							typeof(StopwatchQuestionareQuestion).AssemblyQualifiedName,
							null)
						);
		}

		/// <summary>
		/// Dictionary.Add throws ArgumentException on a duplicate name, id or type name, so each of
		/// the three keys must be unique across all items.
		/// </summary>
		internal void Add(AvailableQuestionItem inItem)
		{
			_sortedByFriendlyName.Add(inItem);
			_sortedByFriendlyNameInvalid = true;
			_itemsByFriendlyName.Add(inItem.FriendlyName, inItem);
			_itemsByUniqueId.Add(inItem.UniqueId, inItem);
			_itemsByQuestionType.Add(inItem.QuestionType, inItem);
		}

		/// <summary>
		/// Sorts lazily, once after any number of Adds, and returns the live list, so changes a
		/// caller makes to it change the registry.
		/// </summary>
		public List<AvailableQuestionItem> SortedByFriendlyName
		{
			get
			{
				if(_sortedByFriendlyNameInvalid)
				{
					_sortedByFriendlyName.Sort(new AvailableQuestionItemComparer());
					_sortedByFriendlyNameInvalid = false; 
			    }
			 
				return _sortedByFriendlyName;
			}
		}

		public Dictionary<string, AvailableQuestionItem> ItemsByFriendlyName
		{
			get
			{
				return _itemsByFriendlyName;
			}
		}

		public Dictionary<string, AvailableQuestionItem> ItemsByUniqueId
		{
			get
			{
				return _itemsByUniqueId;
			}
		}

		public Dictionary<string, AvailableQuestionItem> ItemsByQuestionType
		{
			get
			{
				return _itemsByQuestionType;
			}
		}
		
		/// <summary>
		/// QuestionType holds AssemblyQualifiedName strings, so the Type is matched by that name;
		/// an unregistered type throws KeyNotFoundException.
		/// </summary>
		public string GetUniqueIdForType(Type inType)
		{
			return _itemsByQuestionType[inType.AssemblyQualifiedName].UniqueId;
		}

		public string GetFriendlyNameForType(Type inType)
		{
			return _itemsByQuestionType[inType.AssemblyQualifiedName].FriendlyName;
		}

		/// <summary>
		/// Resolves the stored name with Type.GetType and invokes the public parameterless
		/// constructor, so the question type must have one.
		/// </summary>
		public object CreateQuestionFromUniqueId(string inUniqueId)
		{
			return Type.GetType(_itemsByUniqueId[inUniqueId].QuestionType).GetConstructor(Type.EmptyTypes).Invoke(null);
		}

		/// <summary>
		/// Controls[inGroup] throws KeyNotFoundException when no control type is registered for
		/// that group, for example any group on an item built with null controls.
		/// </summary>
		public object CreateQuestionControlFromUniqueId(string inUniqueId, string inGroup)
		{
			return Type.GetType(_itemsByUniqueId[inUniqueId].Controls[inGroup]).GetConstructor(Type.EmptyTypes).Invoke(null);
		}

		/// <summary>
		/// Maps the Type to its id first, so it fails the same way as GetUniqueIdForType for
		/// unregistered types.
		/// </summary>
		public object CreateQuestionControlFromType(Type inType, string inGroup)
		{
			return CreateQuestionControlFromUniqueId(GetUniqueIdForType(inType), inGroup);
		}
	}

	public class AvailableQuestionItem
	{
		protected string _friendlyName;
		protected string _uniqueId;
		protected string _questionType; 
		protected Dictionary<string, string> _controls;

		/// <summary>
		/// Copies the given map into a new dictionary, so later changes to the caller's map do not
		/// affect this item.
		/// </summary>
		public AvailableQuestionItem(string inFriendlyName,
									 string inUniqueId,
									 string inQuestionType,
									 Dictionary<string, string> inControlsByGroup)
		{
			_friendlyName = inFriendlyName;
			_uniqueId = inUniqueId;
			_questionType = inQuestionType;
			_controls = new Dictionary<string, string>();

			if (inControlsByGroup == null)
				return;

			foreach (string s in inControlsByGroup.Keys)
				_controls.Add(s, inControlsByGroup[s]);
		}

		public Dictionary<string, string> Controls
		{
			get
			{
				return _controls;
			}
		}

		public string FriendlyName
		{
			get
			{
				return _friendlyName;
			}
		}

		public string UniqueId
		{
			get
			{
				return _uniqueId;
			}
		}

		public string QuestionType
		{
			get
			{
				return _questionType;
			}
		}
	}
}
