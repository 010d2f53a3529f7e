/*
 * Adds a resolve overload that takes a variable manager alongside the name.
 */
namespace Cosmos.Questionare
{
    public interface IRecursiveVariableResolver
        : IVariableResolver
    {
        IVariable ResolveVariableName(string inVariableName, IVariableManager inVariableManager);
    }
}
