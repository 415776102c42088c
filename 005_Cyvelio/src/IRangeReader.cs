/*
 * Declares a byte read into a buffer at an offset for up to count bytes, returning an int.
 */
using System;

namespace Cyvelio
{
    public interface IRangeReader
    {
        int Read(Byte[] buffer, int offset, int count);
    }
}
