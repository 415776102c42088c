namespace Cyvelio.SegySDK.FileIO;

/// <summary>
/// Reads large files by using dynamic buffer instead of loading entire file to memory.
/// </summary>
public class FileReader : IDisposable
{
    private FileStream? _fileStream;
    private long _currentOffset;
    private int _currentSize;
    private int _bufferSize;
    private byte[]? _buffer;

    /// <summary>
    /// Full path to the file being read.
    /// </summary>
    public string FileName { get; private set; }
    /// <summary>
    /// Sets buffer size that would be used to load cache.
    /// </summary>
    public int BufferSize { get => _bufferSize; set { _bufferSize = value; _buffer = new byte[_bufferSize]; } }
    /// <summary>
    /// Gets size of the file being read.
    /// </summary>
    /// <returns>File size in bytes.</returns>
    public long GetFileSize()
    {
        try
        {
            var fileInfo = new FileInfo(FileName);
            return fileInfo.Length;
        }
        catch (Exception)
        {
            // Any failure, such as a missing file or a denied path, is reported as -1 rather than
            // thrown.
            return -1;
        }
    }
    /// <summary>
    /// Creates a new instance of FileReader to read large files. Default buffer size of 10MB is used.
    /// </summary>
    /// <param name="fileName">Full path to the file being read.</param>
    public FileReader(string fileName)
    {
        FileName = fileName;
        // The BufferSize setter allocates the buffer, so it must run before any Load.
        BufferSize = 10 * 1024 * 1024; // 10 MB
        // The stream stays open for the reader's lifetime and is released only by Dispose.
        _fileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read);
        _currentOffset = 0;
        _currentSize = 0;
    }

    private void LoadCache(long offset, int readSize)
    {
        // The buffer grows so that one read holds the whole request. Setting BufferSize replaces
        // the buffer, but it is refilled right below.
        if (readSize > BufferSize)
        {
            BufferSize = readSize;
        }
        _currentOffset = offset;
        _fileStream!.Seek(offset, SeekOrigin.Begin);
        // Read may return fewer bytes than asked near the end of the file. _currentSize keeps the
        // actual count so the hit test uses real data.
        var count = _fileStream.Read(_buffer!, 0, BufferSize);
        _currentSize = count;
    }
    /// <summary>
    /// Load chunk of data from the file, if there is a cache hit then read from the cache instead.
    /// </summary>
    /// <param name="offset">File offset to read the data from. This is absolute value based off of the file start.</param>
    /// <param name="readSize">Size of data that needs to be read, in bytes.</param>
    /// <returns>Byte array of data read from the given offset.</returns>
    public byte[] Load(long offset, int readSize)
    {
        if (!IsCacheHit(offset, readSize))
        {
            LoadCache(offset, readSize);
        }

        // This is the position of the requested range inside the buffer. It is never negative,
        // because a miss reloads from this offset.
        var temp = offset - _currentOffset;

        var bytes = new byte[readSize];
        Array.Copy(_buffer!, temp, bytes, 0, readSize);
        return bytes;
    }

    /// <summary>
    /// A hit requires the whole requested range to lie within the bytes loaded. A partial overlap
    /// counts as a miss and reloads from the new offset.
    /// </summary>
    private bool IsCacheHit(long offset, int size) => !(offset < _currentOffset || offset + size > _currentOffset + _currentSize);

    private void Close()
    {
        _fileStream!.Close();
    }

    #region IDisposable Support
    /// <summary>
    /// Closes open file and releases the lock.
    /// </summary>
    public void Dispose()
    {
        Close();
    }
    #endregion
}
