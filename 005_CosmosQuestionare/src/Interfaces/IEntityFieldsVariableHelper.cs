using System.Collections.Generic;

namespace Cosmos.Questionare.Interfaces
{
    /// <summary>
    /// An object that names which of its properties become variables.
    /// </summary>
    public interface IEntityFieldsVariableHelper
    {
        IList<string> GetFieldNamesForVariables();
    }
}
