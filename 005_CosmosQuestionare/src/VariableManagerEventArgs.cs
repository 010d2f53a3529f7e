/*
 * Carries a changed variable together with a queue of its parent variables, both set at
 * construction and readable afterwards.
 */
using Cosmos.Questionare;
using System.Collections.Generic;

namespace Cosmos.Questionare
{
	public class VariableManagerEventArgs
	{
    public VariableManagerEventArgs(IVariable inVariable, Queue<IVariable> inParents)
    {
      ChangedVariable = inVariable;
      Parents = inParents;
    }

    public IVariable ChangedVariable { get; protected set; }

    public Queue<IVariable> Parents { get; protected set; }
	}
}
