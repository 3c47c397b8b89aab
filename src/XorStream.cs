using System;
using System.IO;

/// <summary>
/// Поток, который шифрует и расшифровывает данные операцией XOR по ключу и позиции.
/// </summary>
internal sealed class XorStream : Stream
{

    #region Fields

    readonly int key;
    Stream inner;

    #endregion

    #region Constructors

    public XorStream(System.IO.Stream stream, int key)
    {
        this.SetInner (stream);
        this.key = key;
    }

    #endregion

    #region Methods

    public System.IO.Stream GetInner() {
        return this.inner;
    }

    /// <summary>
    /// Задает базовый поток.
    /// </summary>
    void SetInner (Stream value) {
        this.inner = value;
    }

    #endregion

    #region Public
    /// <summary>
    /// Получает значение, указывающее, может ли поток читать.
    /// </summary>
    public override bool CanRead
    {
        get {
            return this.GetInner().CanRead;
        }
    }

    /// <summary>
    /// Получает значение, указывающее, может ли поток искать.
    /// </summary>
    public override bool CanSeek
    {
        get {
            return this.GetInner().CanSeek;
        }
    }

    /// <summary>
    /// Получает значение, указывающее, может ли поток записывать.
    /// </summary>
    public override bool CanWrite
    {
        get {
            return this.GetInner().CanWrite;
        }
    }

    /// <summary>
    /// Заполняет базовое устройство любыми буферизованными данными.
    /// </summary>
    public override void Flush()
    {
        this.GetInner().Flush();
    }

    /// <summary>
    /// Получает длину потока.
    /// </summary>
    public override long Length
    {
        get {
            return this.GetInner().Length;
        }
    }

    /// <summary>
    /// Получает или задает позицию потока.
    /// </summary>
    public override long Position
    {
        get {
            return this.GetInner().Position;
        }
        set {
            this.GetInner().Position = value;
        }
    }

    private byte Transform (byte data, long index)
    {
        byte decryptionKey = (byte)(this.key ^ -559030707 ^ (int)((uint)index));
        return (byte)(data ^ decryptionKey);
    }
    /// <summary>
    /// Записывает блок байтов в поток базового источника данных и продвигает текущую позицию в потоке на количество записанных байтов.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
        byte[] writeBuffer = new byte[count];
        Buffer.BlockCopy(buffer, offset, writeBuffer, 0, count);
        long nowPosition = Position;
        int i = 0;
        while (i < count)
        {
            writeBuffer[i] = this.Transform (writeBuffer[i], checked(nowPosition + i));
            i++;
        }
        GetInner().Write(writeBuffer, 0, count);
    }
    /// <summary>
    /// Считывает последовательность байтов из текущего потока и перемещает текущую позицию в пределах потока
    /// на количество считанных байтов.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        long nowPosition = Position;
        byte[] readBuffer = new byte[count];
        int readReal = GetInner().Read(readBuffer, 0, count);
        int i = 0;
        while (i < readReal)
        {
            buffer[checked(i + offset)] = this.Transform (readBuffer[i], checked(nowPosition + i));
            i++;
        }
        return readReal;
    }

    /// <summary>
    /// Задает позицию в текущем потоке.
    /// </summary>
    /// <param name="offset">Байт смещения, относительно параметра origin.</param>
    /// <param name="origin">Начальная точка, из которой осуществляется поиск.</param>
    /// <returns>Новая позиция в потоке.</returns>
    public override long Seek(long offset, SeekOrigin origin)
    {
        return GetInner().Seek(offset, origin);
    }

    /// <summary>
    /// Задает длину текущего потока.
    /// </summary>
    /// <param name="value">Желаемая длина текущего потока в байтах.</param>
    public override void SetLength(long value)
    {
        GetInner().SetLength(value);
    }

    #endregion
}
