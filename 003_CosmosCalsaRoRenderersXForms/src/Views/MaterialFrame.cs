/*
 * Subclasses Frame with no added members; the constructor only calls the base.
 */
using Xamarin.Forms;

namespace Cosmos.CalsaRo.Renderers.XForms.Views
{
	public class MaterialFrame : Frame
	{
        public MaterialFrame() : base()
        {
           
        }
	}
}
