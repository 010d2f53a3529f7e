/*
 * Keyed collection of validators that is its own item factory; it maps type names to and from the
 * unique ids registered with AvailableValidatorManager.Current.
 */
using Cosmos.Questionare;
using Cosmos.Questionare.Validators;

namespace Cosmos.Questionare
{
	public class ValidatorList : IndexedDictionary<Cosmos.Questionare.Validators.ValidatorBase>, IIndexedDictionaryItemFactory<Cosmos.Questionare.Validators.ValidatorBase>
	{
    public ValidatorList() : base()
    {
      // The list serves as its own factory, so the base collection creates items through
      // CreateInstance below.
      this.Factory = this;
    }

    public Cosmos.Questionare.Validators.ValidatorBase CreateInstance(string inTypeName)
    {
      return (Cosmos.Questionare.Validators.ValidatorBase)AvailableValidatorManager.Current.CreateItemFromUniqueId(inTypeName);
    }

    public bool CanCreateInstance(string inTypeName)
    {
      return AvailableValidatorManager.Current.ItemsByUniqueId.ContainsKey(inTypeName);
    }

    public string GetTypeName(Cosmos.Questionare.Validators.ValidatorBase inInstance)
    {
      return AvailableValidatorManager.Current.GetUniqueIdForType(inInstance.GetType());
    }
	}
}
