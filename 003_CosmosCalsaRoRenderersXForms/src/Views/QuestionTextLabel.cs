/*
 * Subclasses Label without changes; the constructor only calls the base one.
 */
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Views
{
    public class QuestionTextLabel : Label
    {
        public QuestionTextLabel() : base()
        {       
        }
    }
}
