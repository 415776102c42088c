using OpenVDSInterop;

namespace Cyvelio
{
    /// <summary>
    /// One VDS metadata key as the Upsert VDS Metadata pane lists it.
    /// </summary>
    public class VdsMetadataKeyWrapper
    {
        private readonly OpenVDSWrapper.MetadataKeyInfo _key;

        public VdsMetadataKeyWrapper(OpenVDSWrapper.MetadataKeyInfo key)
        {
            _key = key;
        }

        public string Name => _key.Name;
    }
}
