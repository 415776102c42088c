/*
 * Decides the text encoding of the 3200-byte textual header from its first two bytes.
 */
using Cyvelio.SegySDK.FileIO;

namespace Cyvelio.SegySDK.SegyIO
{
    public class TextualHeader
    {
        private FileReader _reader;
        private const int _fixedLineLength = 80; //Just for informational purpose.

        public TextualHeader(FileReader reader)
        {
            _reader = reader;
        }

        /// <summary>
        /// Returns ASCII when the first two bytes are both 40, or when the first byte is 32, 67, 99
        /// or any value from 65 to 126. Every other first byte gives EBCDIC; for example, 195
        /// returns EBCDIC.
        /// </summary>
        public TextEncoding IsEbcdicEncoded()
        {
            var buffer = _reader.Load(0, 3200);

            var firstByte = buffer[0];
            var secondByte = buffer[1];

            if ((byte)40 == firstByte && (byte)40 == secondByte)
            {
                return TextEncoding.ASCII;
            }
            switch (firstByte)
            {
                case (byte)67:
                case (byte)99:
                case (byte)32:
                    return TextEncoding.ASCII;
                default:
                    if (firstByte >= 65 && firstByte < 127)
                    {
                        return TextEncoding.ASCII;
                    }
                    break;
            }
            return TextEncoding.EBCDIC;
        }
    }
}
