/*
 * Lists the types that a variable's CompareAsType can select; Text is the default zero value.
 */
namespace Cosmos.Questionare
{
    public enum VariableType
    {
        Text,
        Decimal,
        Integer,
        DateTime
    }
}
