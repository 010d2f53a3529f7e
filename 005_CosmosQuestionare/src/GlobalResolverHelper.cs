/*
 * Pairs a root-level variable name with the resolver that serves it.
 */
using Cosmos.Questionare;
namespace Cosmos.Questionare
{
	class GlobalResolverHelper
	{
    public string RootLevelVariableName { get; set; }
    public IVariableResolver Resolver { get; set; }
	}
}
