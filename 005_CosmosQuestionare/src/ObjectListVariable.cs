/*
 * Wraps any enumerable as a list variable whose Enumerate passes each item, in Items order, to the
 * callback.
 */
using System.Collections.Generic;
using System.Collections;

namespace Cosmos.Questionare
{
    public class ObjectListVariable : Variable, IListVariable
    {
        public IEnumerable Items { get; set; }

        public ObjectListVariable(string inName)
            : base(inName)
        {
            Name = inName;
        }

        public ObjectListVariable()
        {
        }

        public override void Enumerate(ListVariableEnumeratorCallback inMethod)
        {
            // Items must be set first; a null Items makes the foreach throw.
            foreach( object item in Items )
            {
                inMethod(item);
            }
        }
    }
}
