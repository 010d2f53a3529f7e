namespace Cosmos.CalsaRo.Renderers.XForms.Pages
{
    public partial class CentralPage
    {
        /// <summary>
        /// The panels list's item template: each panel cell is built by the page (root).
        /// </summary>
        private class PanelsListTemplate
        {
            public CentralPage root;

            public object LoadDataTemplate()
            {
                return root.LoadDataTemplate();
            }
        }
    }
}
