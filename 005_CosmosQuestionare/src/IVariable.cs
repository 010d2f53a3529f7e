/*
 * Declares a named variable that nests child variables, holds Value and Text strings and records
 * LastChanged. It is compared as the type selected in CompareAsType.
 */
using System.Xml.Serialization;

namespace Cosmos.Questionare
{
    public interface IVariable
        : IIndexedDictionaryItem, IWorkFlowComparable
    {
        VariableList Variables { get; }
        VariableType CompareAsType { get; set; }

        void Assign(IVariable inVariable);

        string Value { get; set; }

        string Text { get; set; }

        System.DateTime LastChanged { get; set; }
   }
}
