/*
 * Keyed collection of Variable items that is its own factory; it knows only the type name
 * "Variable", writes that name for every item and accepts only it on read.
 */
using Cosmos.Questionare;

namespace Cosmos.Questionare
{
	public class VariableList : IndexedDictionary<Cosmos.Questionare.Variable>, IIndexedDictionaryItemFactory<Cosmos.Questionare.Variable> 
	{
    public VariableList() : base()
    {
      this.Factory = this;
    }

    public Cosmos.Questionare.Variable CreateInstance(string inTypeName)
    {
      return new Variable();
    }

    public bool CanCreateInstance(string inTypeName)
    {
      return inTypeName == "Variable";
    }

    public string GetTypeName(Cosmos.Questionare.Variable inInstance)
    {
      return "Variable";
    }
	}
}
