/*
 * Declares the single operation of turning a variable name into a variable.
 */
namespace Cosmos.Questionare
{
    public interface IVariableResolver
    {
        IVariable ResolveVariableName(string inVariableName);
    }
}
