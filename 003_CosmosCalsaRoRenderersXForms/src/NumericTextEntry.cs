/*
 * An Entry that asks for the numeric on-screen keyboard when it is constructed.
 */
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    public class NumericTextEntry : Entry
    {
        public NumericTextEntry()
        {
            Keyboard = Keyboard.Numeric;
        }
    }
}
