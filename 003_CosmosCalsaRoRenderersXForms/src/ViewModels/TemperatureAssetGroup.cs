using System.Collections.ObjectModel;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    /// <summary>
    /// A titled group of asset rows (refrigerators or freezers) for the grouped list.
    /// </summary>
    public class TemperatureAssetGroup : ObservableCollection<TemperatureAssetViewModel>
    {
        public TemperatureAssetGroup(string groupTitle)
        {
            GroupTitle = groupTitle;
        }

        public string GroupTitle { get; private set; }
    }
}
