/*
 * Wraps one store as a bindable row. The Store constructor copies the name, id, coordinates and
 * asset types into properties. Their setters raise a change notification only when the new value
 * differs from the old one. The item count is passed in separately and defaults to zero.
 * HasTemperatureMonitoringAssets is recomputed from the asset-type list on every read and raises
 * no notification of its own.
 */
using System.Collections.Generic;
using System.Linq;
using Cosmos.CalsaRo.Api.Models;
using MvvmCross.ViewModels;

namespace Cosmos.CalsaRo.Renderers.XForms.ViewModels
{
    public class LocationViewModel : ViewModelBase
    {
        string _name;
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }

        int _storeId;
        public int StoreId
        {
            get
            {
                return _storeId;
            }
            set
            {
                if (_storeId != value)
                {
                    _storeId = value;
                    RaisePropertyChanged("StoreId");
                }
            }
        }

        decimal? _latitude;
        public decimal? Latitude
        {
            get
            {
                return _latitude;
            }
            set
            {
                if (_latitude != value)
                {
                    _latitude = value;
                    RaisePropertyChanged("Latitude");
                }
            }
        }

        decimal? _longitude;
        public decimal? Longitude
        {
            get
            {
                return _longitude;
            }
            set
            {
                if (_longitude != value)
                {
                    _longitude = value;
                    RaisePropertyChanged("Longitude");
                }
            }
        }

        int _itemCount;
        public int ItemCount
        {
            get
            {
                return _itemCount;
            }
            set
            {
                if (_itemCount != value)
                {
                    _itemCount = value;
                    RaisePropertyChanged("ItemCount");
                }
            }
        }

        /// <summary>
        /// Starts as an empty list and has no setter. The store constructor replaces it only when
        /// the store's list is non-null, so AssetTypes is never null. When it is replaced, it
        /// refers to the store's own list object.
        /// </summary>
        private List<AssetType> _assetTypes = new List<AssetType>();
        public List<AssetType> AssetTypes
        {
            get
            {
                return _assetTypes;
            }
        }

        public LocationViewModel()
        {

        }

        /// <summary>
        /// The store must be non-null because its members are read directly. With the default
        /// itemCount of 0, the row shows a count of zero.
        /// </summary>
        public LocationViewModel(Store store, int itemCount = 0)
            : this()
        {
            Name = store.Name;
            StoreId = store.Id;
            Latitude = store.Latitude;
            Longitude = store.Longitude;
            ItemCount = itemCount;
            if (store.AssetTypes != null)
            {
                _assetTypes = store.AssetTypes;
            }
        }

        public bool HasTemperatureMonitoringAssets
        {
            get
            {
                // The match is exact and case-sensitive, so "Refrigerator" or "freezer unit" would
                // not count. An empty asset list yields false.
                return AssetTypes.Any(a => a.Name == "refrigerator" || a.Name == "freezer");
            }
        }
    }
}
