using System;
using System.Security;

/// <summary>
/// SecureString.
/// </summary>
internal sealed class SecureByteBuffer : IByteBuffer, IDisposable
{

    #region Fields

    SecureString us = new SecureString();

    #endregion

    #region Constructors

    public SecureByteBuffer()
    {

    }

    #endregion

    #region Порожденные

    [System.Runtime.CompilerServices.SpecialName]
    public int GetLength() {
        return us.Length;
    }

    public IByteBuffer CreateNew ()
    {
        return new SecureByteBuffer();
    }
    public void Read (int bitAddr, out byte data)
    {
        if (bitAddr < 0 || bitAddr >= this.GetLength())
        {
            throw new ArgumentOutOfRangeException();
        }
        IntPtr zero = IntPtr.Zero;
        char ch = '\0';
        try
        {
            zero = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(this.us);
            ch = (char)System.Runtime.InteropServices.Marshal.ReadInt16(zero, checked(bitAddr * 2));
            data = SecureByteBuffer.Unpack(ch, bitAddr);
        }
        finally
        {
            VolatileHelper.CopyVolatile(ref ch);
            if (zero != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(zero);
            }
        }
    }

    public void Update (int index, ref byte data)
    {
        int count = this.us.Length;
        while (true) {
            if (count > index) {
                this.us.SetAt (index, SecureByteBuffer.Pack (data, index));
                return;
            }

            if (count == index) {
                this.us.AppendChar (SecureByteBuffer.Pack (data, count));
                return;
            }

            this.us.AppendChar (SecureByteBuffer.Pack (0, count));
            count = count + 1;
        }
    }

    private static char Pack (byte unPackValue, int addr)
    {
        return (char)(unPackValue + 1);
    }

    private static byte Unpack (char packValue, int addr)
    {
        return (byte)(packValue - 1);
    }

    public void Clear ()
    {
        us.Clear();
    }
    #endregion

    #region Public Implementation
    public void Dispose()
    {
        this.us.Dispose();
        this.us = null;
    }
    #endregion
}
