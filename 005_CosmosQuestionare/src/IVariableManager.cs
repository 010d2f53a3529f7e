/*
 * Declares the variable store that resolves variable names and substitutes variables inside
 * strings. It merges other managers, optionally under a root path, and turns plain objects or a
 * questionnaire step into variables. It also lists name/value pairs and carries a context time
 * zone for the values it handles.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
namespace Cosmos.Questionare
{
    /// <summary>
    /// Delegate signature for variable-manager notifications, carrying VariableManagerEventArgs.
    /// </summary>
    public delegate void VariableManagerEventHandler(object sender, VariableManagerEventArgs e);

    public interface IVariableManager
        : IXmlSerializable, IVariableResolver
    {
        /// <summary>
        /// Both parsing variants take retainVariableIfNotFound, which controls what happens to a
        /// name that cannot be resolved.
        /// </summary>
        string ParseAndReplaceVariables(string inStringToParse, bool retainVariableIfNotFound);
        string ParseAndReplaceVariablesText(string inStringToParse, bool retainVariableIfNotFound);

        /// <summary>
        /// Resolves a name relative to a given variable, besides the inherited name-only form.
        /// </summary>
        IVariable ResolveVariableName(string inVariableName, IVariable inVariable);
        void Merge(IVariableManager inVariableManager);
       /// <summary>
       /// The second overload adds a root path for placing the merged variables.
       /// </summary>
       void Merge(IVariableManager inVariableManager, string inRootPath);

       IVariable SimpleObjectToVariables(object inObject, string inRootPath);

        VariableList Variables { get; }

        List<VariableNameValue> GetVariableValues();

        void ConverQuestionareStepIntoVariables(IQuestionareStep inStep, string inRootVariable);
        System.TimeZoneInfo ContextTimeZone { get; set; }
    }
}
