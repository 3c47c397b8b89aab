using System;
using System.Collections.Generic;

/// <summary>
/// List byte
/// </summary>
internal sealed partial class ByteBuffer : IByteBuffer, IDisposable
{

    #region Fields

    List<byte> bytes = new List<byte>();
    #endregion

    #region Constructors

    public ByteBuffer()
    {
        
    }

    #endregion

    #region Projekt

    public int GetLength () {
        return bytes.Count;
    }

    public void Clear ()
    {
        bytes.Clear();
    }

    public IByteBuffer CreateNew ()
    {
        return new ByteBuffer();
    }
    #endregion

    #region Public Implementation
    public void Dispose()
    {
        this.Clear ();
        this.bytes = null;
    }
    public void Read (int index, out byte data)
    {
        data = Unpack (this.bytes[index], index);
    }
    public void Update (int index, ref byte data)
    {
        int count = this.bytes.Count;
        while (true) {
            if (count > index) {
                this.bytes[index] = Pack (data, index);
                return;
            }

            if (count == index) {
                this.bytes.Add (Pack (data, count));
                return;
            }

            this.bytes.Add (Pack (0, count));
            count = count + 1;
        }
    }
    #endregion
}
