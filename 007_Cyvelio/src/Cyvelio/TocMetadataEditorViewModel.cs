using ArcGIS.Desktop.Framework.Contracts;
using Cyvelio.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvelio
{
    /// <summary>
    /// The vertical-metadata editor under the table of contents: it shows the metadata stored for
    /// the selected item's dataset and lets the user change its vertical unit. A change is stored
    /// in the metadata service at once, saved, and reported through the status callback.
    /// </summary>
    internal class TocMetadataEditorViewModel : PropertyChangedBase
    {
        private readonly DatasetKey _key;
        private readonly DatasetMetadata _metadata;
        private readonly IMetadataService _service;
        private readonly Action<string> _setStatus;

        public TocMetadataEditorViewModel(string title, DatasetKey key, DatasetMetadata metadata, IMetadataService service, Action<string> setStatus)
        {
            Title = title;
            _key = key;
            _metadata = metadata;
            _service = service;
            _setStatus = setStatus;
        }

        public string Title { get; }

        public bool HasMetadata => _metadata != null;

        public string DatasetType => _metadata?.DatasetType ?? string.Empty;

        public string DomainDisplay => _metadata?.DomainDisplay ?? string.Empty;

        public string UnitDisplay => _metadata?.UnitDisplay ?? string.Empty;

        /// <summary>The metadata kinds that carry a vertical unit: rasters, seismic and feature classes.</summary>
        public bool CanEditUnit => _key != null && _metadata is RasterMetadata or SeismicMetadata or GenericFeatureClassMetadata;

        public IReadOnlyList<ZUnit> Units { get; } = Enum.GetValues<ZUnit>().Distinct().ToList();

        public ZUnit? SelectedUnit
        {
            get => _metadata switch
            {
                RasterMetadata r => r.Unit,
                SeismicMetadata s => s.Unit,
                GenericFeatureClassMetadata f => f.ZUnit,
                _ => null,
            };
            set
            {
                if (value == null || !CanEditUnit || value == SelectedUnit)
                    return;
                switch (_metadata)
                {
                    case RasterMetadata r: r.Unit = value.Value; break;
                    case SeismicMetadata s: s.Unit = value.Value; break;
                    case GenericFeatureClassMetadata f: f.ZUnit = value.Value; break;
                }
                _service.Set(_key, _metadata);
                _service.Save();
                _setStatus?.Invoke($"Saved {Title}: {UnitDisplay}");
                NotifyPropertyChanged(nameof(SelectedUnit));
                NotifyPropertyChanged(nameof(DomainDisplay));
                NotifyPropertyChanged(nameof(UnitDisplay));
            }
        }
    }
}
