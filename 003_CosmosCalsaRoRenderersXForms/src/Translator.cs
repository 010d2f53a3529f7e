using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.XForms.Resources;

namespace Cosmos.CalsaRo.Renderers.XForms
{
    /// <summary>
    /// Looks a resource key up in AppResource; a key without a text comes back as it is.
    /// </summary>
    public class Translator : ITranslator
    {
        public string Translate(string s)
        {
            return AppResource.ResourceManager.GetString(s, AppResource.Culture) ?? s;
        }
    }
}
