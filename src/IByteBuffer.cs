/*
 * Declares a disposable buffer whose bytes are read and updated by integer index.
 */
using System;

internal interface IByteBuffer : IDisposable
{
    void Read(int index, out byte value);

    void Update(int index, ref byte value);
}
