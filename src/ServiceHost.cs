using System.ServiceProcess;

public sealed class ServiceHost : ServiceBase
{

    private System.ComponentModel.IContainer components;

    public ServiceHost()
    {
        this.InitializeComponent ();
    }
    /// <summary>
    /// Запускает сервер при старте службы.
    /// </summary>
    /// <param name="args">Arguments</param>
    protected override void OnStart(string[] args)
    {
        NordeTo.Global.StartServer(true);
    }
    /// <summary>
    /// Останавливает сервер при остановке службы.
    /// </summary>
    protected override void OnStop()
    {
        NordeTo.Global.StopServer(true);
    }
    /// <summary>
    /// <para>Initializes Init</para>
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        ServiceName = NordeTo.Global.NameService;
    }
    /// <summary>
    /// <para>Releases the resources used.</para>
    /// </summary>
    /// <param name="disposing">If managed</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

}
