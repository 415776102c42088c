namespace Cyvelio.UI
{
    /// <summary>
    /// The SEG-Y textual header helpers the views call; SeismicFeatureClassUtils holds them.
    /// </summary>
    public static class Utils
    {
        public static string DecodeTextualHeader(byte[] data, bool isEbcdic = true) =>
            SeismicFeatureClassUtils.DecodeTextualHeader(data, isEbcdic);

        public static bool AutoDetectSEGYTextHeaderIsEBCDIC(byte[] textualHeader) =>
            SeismicFeatureClassUtils.IsEbcdic(textualHeader);

        public static string GetFileNameWithoutExtension(string pathOrUrl) =>
            SeismicFeatureClassUtils.GetFileNameWithoutExtension(pathOrUrl);
    }
}
