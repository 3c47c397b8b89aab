// Заглушка интерпретатора виртуализатора кода. Его байткод (ресурс, который читает ResourceProvider)
// в исходниках отсутствует, поэтому заглушка отказывает на каждый вызов: лицензионные функции
// ComDevice никогда не проходят. Компилируется в KkmServer.exe.
internal sealed class SessionHandle
{
    public SessionHandle(RecordSet records)
    {
    }

    public object wo(System.IO.Stream resource, string method, object[] args)
    {
        throw new System.NotSupportedException("Виртуализированный код недоступен: " + method);
    }

    public void bye(System.IO.Stream resource, string method, object[] args)
    {
        throw new System.NotSupportedException("Виртуализированный код недоступен: " + method);
    }
}
