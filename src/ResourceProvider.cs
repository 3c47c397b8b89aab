using System;
using System.IO;

/// <summary>
/// Provides stream containers .
/// </summary>
internal sealed class ResourceProvider
{

    #region Fields

    [ThreadStatic] static Stream resourceStream;
    static RecordSet records;

    #endregion

    #region Methods

    /// <summary>
    /// Возвращает новый дескриптор общего набора записей.
    /// <para>Функция является потокобезопасной. Ей можно
    /// пользоваться везде без ограничений.</para>
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public static SessionHandle CreateSession()
    {
        if (records != null)
        {
            return new SessionHandle(records);
        }
        records = new RecordSet();
        return new SessionHandle(records);
    }

    /// <summary>
    /// Возвращает поток встроенного ресурса для текущего потока выполнения.
    /// </summary>
    public static Stream OpenResource()
    {
        // Если поток уже есть.
        if (resourceStream != null)
        {
            return resourceStream;
        }

        resourceStream = typeof(ResourceProvider).Assembly.GetManifestResourceStream("fe0e6f52c0064509ab7aae4a52948e98");
        return resourceStream;
    }

    #endregion
}
