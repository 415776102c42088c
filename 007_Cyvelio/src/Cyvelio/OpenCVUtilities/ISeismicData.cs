using OpenCvSharp;

namespace Cyvelio.OpenCVUtilities
{
    /// <summary>
    /// Interface with necesseary functionality for 
    /// Seismic2DLine and Seismic3DVolume
    /// </summary>
    public interface ISeismicData
    {
        /// <summary>
        /// Total trace count of the file, independent of which traces the current image holds.
        /// </summary>
        long NumberOfTracesInFile();

        /// <summary>
        /// Returns a tuple containing (first trace, last trace) 
        /// of traces held in current image
        /// </summary>
        /// <returns></returns>
        (long, long) TraceRangeInCurrentImage();
    }
}
