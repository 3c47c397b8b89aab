internal sealed class ProcessCounter
{

    #region Fields

    int count;

    #endregion

    #region Constructors

    public ProcessCounter()
    {

    }

    #endregion
}
