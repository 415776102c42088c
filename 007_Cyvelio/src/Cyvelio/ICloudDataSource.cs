/*
 * Models a browsable view of cloud object storage: a FolderListing holds one bucket, a prefix and
 * the raw folder names and objects found under it, and an ICloudDataSource subclass produces such
 * listings and turns them into StorageItem rows for display. CreateStorageItemsFromListing falls
 * back to the container list when the listing has no bucket name, otherwise it emits folder rows
 * followed by object rows. StorageItem derives its display name, size text and bucket-relative
 * path from the item type and key path.
 */
using System.Collections.ObjectModel;
using Cyvelio.Models;

namespace Cyvelio
{
    public struct FolderListing
    {
        /// <summary>
        /// Runs for new FolderListing(), giving an empty bucket name that
        /// CreateStorageItemsFromListing treats as a request for the container list;
        /// default(FolderListing) skips it and leaves the lists null.
        /// </summary>
        public FolderListing()
        {
            this.Bucket = new Bucket { Bucketname = string.Empty, Region = Amazon.S3.S3Region.EUWest1 };
            this.Folder = string.Empty;
            this.objects = new List<StorageItem>();
            this.folders = new List<string>();
        }

        public FolderListing(Bucket bucket, string prefix, List<StorageItem> s3objects, List<string> folders)
        {
            this.Bucket = bucket;
            this.Folder = prefix;
            this.objects = s3objects;
            this.folders = folders;
        }

        public FolderListing(FolderListing other)
        {
            this.Bucket = other.Bucket;
            this.Folder = other.Folder;
            // The copy shares the same list instances, so adding to one listing's objects or
            // folders is visible through the other.
            this.objects = other.objects;
            this.folders = other.folders;
        }

        public string BucketName => Bucket.Bucketname;

        public string url => "s3://" + Bucket.Bucketname + "/" + Folder;

        public Bucket Bucket { get; set; }

        public string Folder { get; set; }

        public List<StorageItem> objects { get; set; }
        public List<string> folders { get; set; }
    }

    public abstract class ICloudDataSource
    {
        public ICloudConnectionConfig Connection { get; private set; }
        public ObservableCollection<StorageItem> CachedItems { get; set; }
        public string CachedUrl { get; set; }

        protected ICloudDataSource(ICloudConnectionConfig config)
        {
            Connection = config;
            CachedItems = null;
            CachedUrl = string.Empty;
        }
        /// <summary>
        /// Subclasses supply these; ListBucketContents yields the FolderListing that
        /// CreateStorageItemsFromListing consumes, and GetContainers supplies the rows used when no
        /// bucket is chosen.
        /// </summary>
        abstract public bool IsExisting(string url);
        abstract public List<StorageItem> GetContainers();

        internal ObservableCollection<StorageItem> CreateStorageItemsFromListing(FolderListing listing)
        {
            if (listing.BucketName == string.Empty) //We are not limited to a bucket , return buckets
            {
                return new ObservableCollection<StorageItem>(GetContainers());
            }
            var region = (string)listing.Bucket.Region;
            // Folder rows come first with size 0; each folder string is stored as the item's path.
            var newItems = listing.folders.Select(folder => new StorageItem(StorageItem.ITEM_TYPE.Folder, listing.Bucket, folder, 0, region)).ToList();

            foreach (var s3object in listing.objects)
            {
                // Zero-size keys ending in '/' are skipped: a/ with size 0 is dropped, while
                // a/x.txt and a/b/ with size 5 become object rows.
                if (!s3object.Path.EndsWith("/") || s3object.SizeAsLong != 0)
                {
                    var item = new StorageItem(StorageItem.ITEM_TYPE.Object, listing.Bucket, s3object.Path, s3object.SizeAsLong, region);
                    newItems.Add(item);
                }
            }
            return new ObservableCollection<StorageItem>(newItems);
        }
        abstract public FolderListing ListBucketContents(Bucket bucket, string prefix, CloudBrowserDockPaneView.OBJECT_TYPE objectType);
        abstract public string URL();
        abstract public string URL(StorageItem item);
        abstract public string URLProtocol();
        abstract public string ConnectionString();

        /// <summary>
        /// Builds an HTTP/HTTPS URL for accessing this item
        /// </summary>
        /// <param name="item">The storage item</param>
        /// <returns>A fully qualified URL</returns>
        abstract public string BuildUrl(StorageItem item);

        /// <summary>
        /// Generates a pre-signed URL for accessing private S3 objects
        /// </summary>
        /// <param name="objectUrl">S3 URL for the object</param>
        /// <param name="expirationHours">Expiration time in hours (default: 1)</param>
        /// <returns>Pre-signed URL string</returns>
        abstract public string GeneratePresignedUrl(string objectUrl, int expirationHours = 1);
    }

    public class StorageItem
    {
        public enum ITEM_TYPE { Bucket, Folder, Object }

        public StorageItem(ITEM_TYPE itemType, Bucket container, string path, long size, string region)
        {
            ItemType = itemType;
            _container = container;
            _path = path;
            _size = size;
            _region = region;
        }

        public ITEM_TYPE ItemType { get; set; }

        public Bucket GetContainer()
        {
            return _container;
        }

        public string Size
        {
            get
            {
                // Zero sizes show as blank text, so folder rows and empty objects display no size.
                if (_size == 0)
                    return string.Empty;
                return _size.ToString();
            }
        }
        public long SizeAsLong
        {
            get
            {
                return _size;
            }
        }
        public string Region
        {
            get
            {
                return _region;
            }
        }
        public string Path
        {
            get
            {
                return _path;
            }
        }
        public string Name
        {
            get
            {
                if (ItemType == ITEM_TYPE.Bucket)
                    return "📁 " + GetContainer().Bucketname;
                if (ItemType == ITEM_TYPE.Folder)
                {
                    // Empty segments are removed first so the trailing slash is ignored: a/b/
                    // shows as b; a path with no non-empty segment leaves the array empty and
                    // indexing throws.
                    var splitz = Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                    var folder = splitz[splitz.Length - 1];
                    return "📁 " + folder;
                }


                if (ItemType == ITEM_TYPE.Object)
                {
                    // Objects keep empty segments, so a/x.txt gives x.txt but a key ending in '/'
                    // gives an empty name.
                    var splitz = Path.Split('/', StringSplitOptions.None);
                    return splitz[splitz.Length - 1];
                }

                return string.Empty;
            }
        }

        public string URI
        {
            get
            {
                return _uri;
            }
            set
            {
                _uri = value;

            }
        }

        /// <summary>
        /// Bucket-relative address without a protocol, e.g. bucket data and path a/x.txt give
        /// data/a/x.txt.
        /// </summary>
        public string URLPath
        {
            get
            {
                if (ItemType == ITEM_TYPE.Bucket)
                    return GetContainer().Bucketname;
                if (ItemType == ITEM_TYPE.Folder)
                {
                    return GetContainer().Bucketname + "/" + Path;
                }

                if (ItemType == ITEM_TYPE.Object)
                {
                    return GetContainer().Bucketname + "/" + Path;
                }

                return string.Empty;
            }
        }
        long _size;
        string _path;
        Bucket _container;
        string _region;

        string _uri;
    }
}
