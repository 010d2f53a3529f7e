/*
 * Holds a tree of named variables addressed by dotted paths such as Store.Name. It substitutes
 * their values into text that contains bracketed fields such as [Store.Name]. Name resolution
 * first checks the part before the first dot against a resolver table copied from the static
 * global list at construction. Names under DateTime, Number and If are therefore computed by those
 * resolvers instead of being read from the tree. SetVariable creates any missing levels of a path;
 * imports of questionnaire steps and plain objects, and merges, build the tree through it. The
 * tree can also be flattened to leaf name-value pairs and written to or read from XML.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Linq;
using Cosmos.Questionare.Interfaces;

namespace Cosmos.Questionare
{
    /// <summary>
    /// This class represents some kind of variable
    /// It is possible to set varioyus variables
    /// and then use them inside some parameter
    /// </summary>
    public class VariableManager : IVariableManager, IXmlSerializable, IVariableResolver
    {
        /// <summary>
        /// Resolvers shared by all instances, kept to one per root name by AddGlobalResolver. Each
        /// new instance copies them, so later additions do not reach instances that already exist.
        /// </summary>
        internal static List<GlobalResolverHelper> GlobalResolvers { get; set; }
        //our standard global variables - resolved outside the variable manager

        protected static readonly SimpleLog Log = new SimpleLog();

        public const string UserIdVariableName = "User.Id";
        public const string UserUserNameVariableName = "User.UserName";
        public const string UserEmailVariableName = "User.Email";
        public const string UserMobileNumberVariableName = "User.MobileNumber";
        public const string UserLastNameVariableName = "User.LastName";
        public const string UserFirstNameVariableName = "User.FirstName";

        public const string StoreIdVariableName = "Store.Id";
        public const string StoreNameVariableName = "Store.Name";
        public const string StoreEmailVariableName = "Store.Email";

        public const string ConceptIdVariableName = "Concept.Id";
        public const string ConcetpNameVariableName = "Concept.Name";

        public const string ChecklistStartDateVariableName = "Checklist.StartDate";
        public const string ChecklistNameVariableName = "Checklist.Name";

        public static string[] UserBasedVariables = new string[] {UserIdVariableName, UserEmailVariableName, UserMobileNumberVariableName, UserLastNameVariableName, UserFirstNameVariableName};
        public static string[] StoreBasedVariables = new string[] {StoreIdVariableName, StoreNameVariableName, StoreEmailVariableName};
        public static string[] ConceptBasedVariables = new string[] { ConceptIdVariableName, ConcetpNameVariableName };

        /// <summary>
        /// Delimiters of a field in text; FindNextField always searches with these constants.
        /// </summary>
        public const string FieldStartChar = "[";
        public const string FieldEndChar = "]";

        /// <summary>
        /// Per-instance map from root name to resolver, filled from GlobalResolvers in the
        /// constructor.
        /// </summary>
        private Dictionary<string, IVariableResolver> _resolvers;
        /// <summary>
        /// Top level of the variable tree; each Variable holds its children in its own Variables
        /// list.
        /// </summary>
        protected internal VariableList _variables;
        public TimeZoneInfo ContextTimeZone { get; set; }
        
        /// <summary>
        /// Defines events.
        /// </summary>
        public event VariableManagerEventHandler VariableAdded = delegate { };
                
        /// <summary>
        /// Registers the built-in resolvers before any instance exists, so every constructor copies
        /// them.
        /// </summary>
        static VariableManager()
        {
            GlobalResolvers = new List<GlobalResolverHelper>();
            VariableManager.AddGlobalResolver(new DateTimeVariableResolverFunctions(), "DateTime");
            VariableManager.AddGlobalResolver(new NumberVariableResolverFunctions(), "Number");
            VariableManager.AddGlobalResolver(new IfVariableResolverFunctions(), "If");
        }

        /// <summary>
        /// Replaces an existing registration with the same root name, compared case-sensitively, so
        /// registering a second Number resolver leaves only the new one.
        /// </summary>
        public static void AddGlobalResolver(IVariableResolver inResolver, string inRootVariableName)
        {
            GlobalResolverHelper theResolverHelper = null;
            foreach (var resolver in GlobalResolvers)
            {
                if (inRootVariableName == resolver.RootLevelVariableName)
                {
                    theResolverHelper = resolver;
                    break;
                }
            }
            //removing it to make sure there's always just one per rootlevelvariable
            if (theResolverHelper != null)
            {
                GlobalResolvers.Remove(theResolverHelper);
            }
            GlobalResolvers.Add(new GlobalResolverHelper { Resolver = inResolver, RootLevelVariableName = inRootVariableName });
        }

        //default constructor
        public VariableManager()
        {
            //creates a list of variables
            _variables = new VariableList();

            //creates the resolvers with helper classes
            _resolvers = new Dictionary<string, IVariableResolver>();

            foreach(var resolver in GlobalResolvers)
            {
                AddResolver(resolver.Resolver, resolver.RootLevelVariableName);
            }
        }

        //adding of resolvers
        public void AddResolver(IVariableResolver inResolver, string inRootVariableName)
        {
            // Indexer assignment, so a second resolver for the same root replaces the first
            // instead of throwing.
            _resolvers[inRootVariableName] = inResolver;
        }

        //sets the value of a variable
        public IVariable SetVariable(string inVariableName, string inValue, DateTime lastChanged)
        {
            //checks if the variable has been set or not
            Variable aVar = (Variable)ResolveVariableName(inVariableName);
            // When the full path does not resolve, it is walked level by level, creating each
            // missing variable and raising VariableAdded with the queue of its ancestors. For
            // example, Store.Address.City on an empty manager creates Store, Address and City and
            // raises the event three times. The first lookup goes through the resolver table, so a
            // path rooted at a resolver name is handled by that resolver.
            if (aVar == null)
            {
                // Empty segments are dropped, so Store..Name reaches the same two levels as
                // Store.Name.
                var theVariables = inVariableName.Split(new char[] { '.' }).Where(q => !string.IsNullOrEmpty(q)).ToArray();
                VariableList theLevelVariables = _variables;
                Queue<IVariable> theParents = new Queue<IVariable>();
                foreach (var part in theVariables)
                {

                    aVar = (Variable)ResolveVariableName(part, theLevelVariables);
                    if (aVar == null)
                    {
                        aVar = new Variable(part);
                        theLevelVariables.Add(aVar);
                        // VariableAdded starts as an empty delegate, so it can be raised with no
                        // subscribers and no null check.
                        VariableAdded(this, new VariableManagerEventArgs(aVar, theParents));
                    }
                    theParents.Enqueue(aVar);
                    theLevelVariables = aVar.Variables;
                }
            }

            //creates and adds it
            aVar.Value = inValue;
            //update time stamp
            aVar.LastChanged = lastChanged;

            // A temporary Variable with the same name and value supplies CompareAsType, so the
            // stored variable gets the type the constructor derives for that value.
            var casted = new Variable(aVar.Name, inValue);
            aVar.CompareAsType = casted.CompareAsType;
            //note, text will be set on parse and replace variables
            aVar.Text = aVar.Value;
            return aVar;
        }

        /// <summary>
        /// Replaces the Text copied from the value with separate display text, which
        /// ParseAndReplaceVariablesText substitutes instead of the value.
        /// </summary>
        public IVariable SetVariable(string inVariableName, string inValue, string inText, DateTime lastChanged)
        {
            var result = (Variable)SetVariable(inVariableName, inValue, lastChanged);
            result.Text = inText;
            return result;
        }

        //converts the answers of a questionnaire step into variables
        public void ConverQuestionareStepIntoVariables(IQuestionareStep inStep, string inRootVariable)
        {
            // Answers are refreshed for the Run stage before being read. Each question becomes a
            // variable at root.step.question, such as Answers.Step1.Q1. It holds the chosen
            // option's Value for an answered multiple-choice question and AnswerAsString
            // otherwise.
            inStep.SetAnswers(WorkFlowRuleStage.Run);
            foreach (QuestionareQuestion question in inStep.Questions.Values)
            {
                var thePath = String.Format("{0}.{1}.{2}", inRootVariable, inStep.Name, question.Name);
                var multiChoiceQuestion = question as MultiChoiceQuestionareQuestion;
                if (multiChoiceQuestion != null && multiChoiceQuestion.Answer != null)
                {
                    SetVariable(thePath, multiChoiceQuestion.Answer.Value, DateTime.UtcNow);
                }
                else
                {
                    SetVariable(thePath, question.AnswerAsString, DateTime.UtcNow);
                }
            }
        }

        //copies all variables from an other variable manager
        public void CopyVariablesFrom(VariableManager inVariableManager)
        {
            // Adds each top-level variable through VariableList.Add; unlike Merge it bypasses
            // SetVariable, so no VariableAdded events are raised.
            foreach (Variable aCopyVar in inVariableManager._variables.Values)
            {
                _variables.Add(aCopyVar);
            }
        }

        //converts a vanilla .net object to variables
        public IVariable SimpleObjectToVariables(object inObject, string inRootPath)
        {
            // A null object is logged and gives null. Otherwise existing children of inRootPath
            // are cleared first, so properties from an earlier call do not remain. The public
            // instance properties then become its children. An IEntityFieldsVariableHelper limits
            // them to the names it returns.
            if (inObject == null)
            {
                Log.ErrorFormat("Couldn't convert object to variables for {0}", inRootPath);
                return null;
            }

            IList<string> theSpecifiedFields = null;

            if(inObject is IEntityFieldsVariableHelper)
            {
                theSpecifiedFields = ((IEntityFieldsVariableHelper)inObject).GetFieldNamesForVariables();                
            }

            //first removes all variables below this object
            ClearVariableList(inRootPath);

            //adds all properties
            foreach (var property in inObject.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (theSpecifiedFields != null && !theSpecifiedFields.Contains(property.Name))
                    continue;
                // A failure while reading or converting a property is caught and ignored, so that
                // property is skipped and the rest are still converted.
                try
                {
                    var value = property.GetValue(inObject, null);
                    // A null property value is stored as an empty string, so the variable still
                    // exists.
                    if (value == null)
                    {
                        SetVariable(String.Format("{0}.{1}", inRootPath, property.Name), "", DateTime.UtcNow);
                    }
                    else if (value.GetType().Name == "List`1" && property.Name == "UserGroups")
                    {
                        // A UserGroups list becomes a UserGroups variable with one child per group
                        // name, each with an Emails child; its elements must implement
                        // IStoreUserGroupVariableHelper.
                        SetVariable(inRootPath + ".UserGroups", null, DateTime.UtcNow);
                        var valuesArray = (IEnumerable<IStoreUserGroupVariableHelper>)value;
                        foreach (var userGroup in valuesArray)
                        {
                            SetVariable(inRootPath + ".UserGroups." + userGroup.Name, null, DateTime.UtcNow);
                            SetVariable(inRootPath + ".UserGroups." + userGroup.Name + ".Emails", userGroup.Emails, DateTime.UtcNow);
                        }
                    }
                    else if (value.GetType().FullName.Contains("List`1[[System.Int"))
                    {
                        // Integer and Guid lists and arrays, and string arrays, are joined with
                        // commas. For example, an int array Ids holding 1, 2 and 3 under root
                        // Store gives Store.Ids = 1,2,3.
                        var valuesArray = (List<int>)value;
                        SetVariable(string.Format("{0}.{1}", inRootPath, property.Name), String.Join<int>(",", valuesArray), DateTime.UtcNow);
                    }
                    else if (value.GetType().FullName.Contains("System.Int32[]"))
                    {
                        var valuesArray = (int[])value;
                        SetVariable(string.Format("{0}.{1}", inRootPath, property.Name), String.Join<int>(",", valuesArray), DateTime.UtcNow);
                    }
                    else if (value.GetType().FullName.Contains("System.Guid[]"))
                    {
                        var valuesArray = (Guid[])value;
                        SetVariable(string.Format("{0}.{1}", inRootPath, property.Name), String.Join<Guid>(",", valuesArray), DateTime.UtcNow);
                    }
                    else if (value.GetType().FullName.Contains("System.String[]"))
                    {
                        var valuesArray = (string[])value;
                        SetVariable(string.Format("{0}.{1}", inRootPath, property.Name), string.Join(",", valuesArray), DateTime.UtcNow);
                    }
                    else if (value.GetType().FullName.Contains("List`1[[System.Guid"))
                    {
                        var valuesArray = (List<Guid>)value;
                        SetVariable(string.Format("{0}.{1}", inRootPath, property.Name), String.Join<Guid>(",", valuesArray), DateTime.UtcNow);
                    }
                    else
                    {
                        // Any other value is stored through its ToString.
                        SetVariable(String.Format("{0}.{1}", inRootPath, property.Name), value.ToString(), DateTime.UtcNow);
                    }
                }                
                catch(Exception)
                {
                    //should not happen here...
                }
            }

            // Returns the root variable, or null if it does not exist after conversion.
            return ResolveVariableName(inRootPath);

        }

        /// <summary>
        /// Splits on pipes but keeps nested calls whole: a piece is joined with the following
        /// pieces until its opening and closing parentheses are equal in number. For example,
        /// a|Number.Add(1|2)|c|d gives a, Number.Add(1|2), c and d, because Number.Add(1 alone has
        /// an unmatched parenthesis.
        /// </summary>
        public static List<string> SplitVariableParameters(string allparameters)
        {
            List<string> tmp = new List<string>();
            // Empty entries are dropped, so a||b gives two parameters and later ones move up one
            // position.
            string[] pieces = allparameters.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
            string parameter = "";
            foreach (var piece in pieces)
            {

                if (parameter != "")
                    parameter += "|" + piece;
                else parameter += piece;

                // A final piece whose parentheses never balance is not added to the result.
                if (parameter.Count(f => f == '(') -
                    parameter.Count(f => f == ')') ==
                    0)
                {
                    tmp.Add(parameter);
                    parameter = "";
                }

            }
            return tmp;
        }

        /// <summary>
        /// Looks the name up through the resolver registered for its root, which is the text before
        /// the first dot, trimmed. If no resolver matches, it searches the variable tree. For
        /// If.Equal(a|b|c|d) the root is If, so the whole name goes to the If resolver.
        /// </summary>
        public IVariable ResolveVariableName(string inVariableName)
        {
            //Look for a prefix to see if theres a resolver for one of the standard variables
            IVariableResolver theResolver = null;

            var dotIndex = inVariableName.IndexOf('.');
            var lookupKey = inVariableName;
            if(dotIndex != -1)
            {
                lookupKey = inVariableName.Substring(0, dotIndex);
            }
            
            if(this._resolvers.TryGetValue(lookupKey.Trim(), out theResolver))
            {
                // Recursive resolvers receive this manager so their parameters can be resolved in
                // turn; others get only the name.
                if(theResolver is IRecursiveVariableResolver)
                {
                    return ((IRecursiveVariableResolver)theResolver).ResolveVariableName(inVariableName, this);
                }
                else
                {
                    return theResolver.ResolveVariableName(inVariableName);
                }
                
            }
            // A stored variable whose root name matches a resolver key cannot be reached here,
            // because the resolver takes precedence.
            return ResolveVariableName(inVariableName, _variables);
        }

        public IVariable ResolveVariableName(string inVariableName, IVariable inVariable)
        {
            return ResolveVariableName(inVariableName, inVariable.Variables);
        }

        /// <summary>
        /// Walks the tree one dotted segment at a time from the given list, trimming each segment;
        /// any missing segment gives null.
        /// </summary>
        protected IVariable ResolveVariableName(string inVariableName, VariableList inVariables)
        {
            //splitting into the a.b.c usees
            string[] theParts = inVariableName.Split(new char[] { '.' });

            Variable aResolvedVar = null;

            VariableList theVariables = inVariables;

            foreach (string aVarName in theParts)
            {
                var theName = aVarName.Trim();

                bool navigateUp = false;
                
                // A segment starting with a minus sign is looked up without it, and a copy with a
                // leading minus on its Value is returned. For example, Answers.-Score with Score
                // holding 5 gives Value -5. Later segments still use the stored variable's
                // children.
                if(theName.StartsWith("-"))
                {
                    navigateUp = true;
                    theName = theName.Substring(1, theName.Length - 1).Trim();
                }


                if (!theVariables.TryGetValue(theName, out aResolvedVar))
                {
                    return null;
                }

                theVariables = aResolvedVar.Variables;

                if(navigateUp)
                {
                    // The minus is prepended to the Value of a copy, so the stored variable keeps
                    // its own Value.
                    aResolvedVar = new Variable(aResolvedVar.Name, "-" + aResolvedVar.Value, aResolvedVar.Text);
                }
            }

            return aResolvedVar;
        }

        //merge a variable manager - overriding values, and adding non-existing new ones - usefull to merge system variables onto the instance variables
        public void Merge(IVariableManager inVariableManager)
        {
            // Writes every variable of the other manager through SetVariable, overwriting values
            // and timestamps of existing paths and creating the rest.
            foreach(IVariable inVar in inVariableManager.Variables.Values)
            {
                Merge(inVar, "");
            }
        }

        public void Merge(IVariableManager inVariableManager, string rootPath)
        {
            foreach (IVariable inVar in inVariableManager.Variables.Values)
            {
                Merge(inVar, rootPath);
            }
        }

        /// <summary>
        /// Sets the variable at its path, then recurses into its children with that path as prefix.
        /// With root Sys, a variable Store with child Name is set at Sys.Store, then at
        /// Sys.Store.Name.
        /// </summary>
        protected void Merge(IVariable inVariable, string inPath)
        {
            string thePath = inVariable.Name;

            if (inPath != String.Empty)
            {
                thePath = String.Format("{0}.{1}",inPath, inVariable.Name);
            }

            SetVariable(thePath, inVariable.Value, inVariable.LastChanged);

            foreach (IVariable inVar in inVariable.Variables.Values)
            {
                Merge(inVar, thePath);
            }
        }

        /// <summary>
        /// Returns the first field at or after inStartPosition with its brackets, and the index of
        /// its opening bracket. The field ends at the first closing bracket after that. For Hi
        /// [User.FirstName]! from 0, it returns [User.FirstName] and 3. Without a complete field it
        /// returns an empty string and the text length plus one.
        /// </summary>
        public string FindNextField(string inTextToSearch, String inStartChar, String inEndChar, int inStartPosition, out int outStartPosition)
        {
            int theStart = inTextToSearch.IndexOf(VariableManager.FieldStartChar, inStartPosition);
            if (theStart == -1)
            {
                outStartPosition = inTextToSearch.Length + 1;
                return String.Empty;
            }

            int theEnd = inTextToSearch.IndexOf(VariableManager.FieldEndChar, theStart);
            if (theEnd == -1)
            {
                outStartPosition = inTextToSearch.Length + 1;
                return String.Empty;
            }

            outStartPosition = theStart;

            return inTextToSearch.Substring(theStart, (theEnd - theStart) + 1);
        }

        public string ParseAndReplaceVariables(string inStringToParse, bool retainVariableIfNotFound)
        {
            return this.ParseAndReplaceVariablesCore(inStringToParse, retainVariableIfNotFound, replaceWithText: false);       
        }

        public string ParseAndReplaceVariablesText(string inStringToParse, bool retainVariableIfNotFound)
        {
            return this.ParseAndReplaceVariablesCore(inStringToParse, retainVariableIfNotFound, replaceWithText: true);
        }

        /// <summary>
        /// Replaces fields with each variable's Value, or with its Text when replaceWithText is
        /// set. For example, Hello [User.FirstName] [Missing], with FirstName set to Ann and
        /// retainVariableIfNotFound false, becomes Hello Ann with both fields gone.
        /// </summary>
        private string ParseAndReplaceVariablesCore(string inStringToParse, bool retainVariableIfNotFound, bool replaceWithText)
        {
            string result = inStringToParse;
            var theStart = 0;

            // theStart advances only when a field cannot be resolved and is retained. A resolved
            // or discarded field is removed from the text by the replace, so the next search
            // starts again from the same position.
            while (theStart < result.Length)
            {
                //find next field
                int theEnd = 0;
                string theVariableName = FindNextField(result, VariableManager.FieldStartChar, VariableManager.FieldEndChar, theStart, out theEnd);

                // A position beyond the text means no further field.
                if (theEnd > result.Length)
                    break;

                // Brackets are stripped before lookup, so a field can also hold a resolver call
                // such as If.Equal(...).
                IVariable theVar = ResolveVariableName(theVariableName.Substring(1, theVariableName.Length - 2));
                
                if (theVar == null)
                {
                    if (retainVariableIfNotFound == false)
                    {
                        // Replace removes every occurrence of this field text at once.
                        result = result.Replace(theVariableName, "");
                        continue;
                    }

                    // The next search starts one past theStart. When the field lies beyond
                    // theStart, this finds the same field again, and the following iteration moves
                    // past it.
                    if(theEnd < result.Length)
                    {
                        //find next place to start look for variables
                        FindNextField(result, VariableManager.FieldStartChar, VariableManager.FieldEndChar, theStart + 1, out theEnd);
                        theStart = theEnd;
                    }
                    
                }
                else
                {
                    // Every occurrence is replaced, and the search resumes at the same position,
                    // so bracketed names inside a replacement are resolved too. A null Value or
                    // Text removes the field.
                    result = result.Replace(theVariableName, (replaceWithText ? theVar.Text : theVar.Value));
                }
            }
            return result;
        }

        /// <summary>
        /// Removes the named variable's children but keeps the variable and its Value; a name that
        /// does not resolve is ignored.
        /// </summary>
        public void ClearVariableList(string inVariableName)
        {
            Variable aVar = (Variable)ResolveVariableName(inVariableName);

            if(aVar != null)
            {
                aVar.Variables.Clear();
            }
        }

        public VariableList Variables { get { return _variables; } }

        /// <summary>
        /// Returns each bracketed name's contents in order of appearance, without resolving
        /// anything. Names may contain word characters, whitespace, parentheses, pipes, ampersands,
        /// dots and hyphens, so [If.Equal(a|b|c|d)] gives If.Equal(a|b|c|d).
        /// </summary>
        public static List<string> FindVariableNames(string text)
        {
            var re = new System.Text.RegularExpressions.Regex(@"\[[\w\d\s\(\)|&\.-]+\]");

            var matchCollection = re.Matches(text);

            var result = new List<string>();

            foreach(var match in matchCollection.Cast<System.Text.RegularExpressions.Match>().Select(p => p.Value).ToList())
            {
                var value = match.Substring(1);
                value = value.Substring(0, value.Length - 1);
                result.Add(value);
            }
            return result;
        }

        #region IXmlSerializable methods

        public XmlSchema GetSchema()
        {
            //not needed
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            //element tag open
            if (reader.IsEmptyElement)
            {
                // An empty element is consumed and the current variables are left unchanged.
                reader.Read();
                return;
            }

            reader.ReadStartElement();
            _variables.ReadXml(reader);
            //element tag close
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            // Wraps the list in a Variables element inside the element the serializer has already
            // started.
            writer.WriteStartElement("Variables");
            _variables.WriteXml(writer);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Flattens the tree into one entry per leaf variable, named by its full dotted path.
        /// </summary>
        public List<VariableNameValue> GetVariableValues()
        {
            var items = new List<VariableNameValue>();
            foreach (var thisVar in this.Variables.Values)
            {
                ResolveVariables(items, thisVar.Name, thisVar);
            }

            return items;
        }
        #endregion
        /// <summary>
        /// Only variables without children are emitted, so an intermediate variable's own Value is
        /// left out. For example, Store with Name = X and UserGroups.A.Emails = e gives entries
        /// Store.Name and Store.UserGroups.A.Emails.
        /// </summary>
        public static void ResolveVariables(List<VariableNameValue> items, string Key, Variable variable)
        {
            if (variable.Variables.Count == 0)
            {
                items.Add(new VariableNameValue { Name = Key, Value = variable.Value, Id = variable.Id, LastChanged = variable.LastChanged });
                return;
            }
            foreach (var thisVar in variable.Variables.Values)
            {
                ResolveVariables(items, Key + "." + thisVar.Name, thisVar);
            }
        }
    }
    /// <summary>
    /// Flat record of name, value, id and timestamp produced by GetVariableValues.
    /// </summary>
    public class VariableNameValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public Guid Id { get; set; }
        public DateTime LastChanged { get; set; }
    }
}
