using System.Linq.Expressions;


/// <summary>
/// Базовый класс записи.
/// </summary>
internal abstract class RecordBase
{

    #region Methods

    public abstract byte RecordFlags();

    #endregion

    #region Constructors

    protected RecordBase()
    {

    }

    #endregion
}

/// <summary>
/// Запись объекта: флаги, владелец, метка, входы, выходы и родитель.
/// </summary>
internal sealed class ObjectRecord : RecordBase
{

    #region Fields

    byte flags;
    RecordNode owner;
    string label;
    RecordNode[] inputs;
    RecordNode[] outputs;
    RecordNode parent;

    #endregion

    #region Constructors

    public ObjectRecord()
    {

    }

    #endregion

    #region Methods

    public byte GetFlags()
    {
        return flags;
    }

    public void  SetFlags(byte value)
    {
        flags = value;
    }

    public bool IsReadOnly() {
        return (GetFlags() & 2) != 0;
    }

    public bool IsEnabled() {
        return (GetFlags() & 1) != 0;
    }

    public RecordNode GetOwner() {
        return owner;
    }

    public void SetOwner(RecordNode value)
    {
        owner = value;
    }

    public string GetLabel()
    {
        return label;
    }

    public void  SetLabel(string value)
    {
        label = value;
    }

    public RecordNode[] GetInputs()
    {
        return inputs;
    }

    public void  SetInputs(RecordNode[] value)
    {
        inputs = value;
    }

    public RecordNode[] GetOutputs()
    {
        return outputs;
    }

    public void  SetOutputs(RecordNode[] value)
    {
        outputs = value;
    }

    public RecordNode GetParent() {
        return parent;
    }

    public void  SetParent(RecordNode value)
    {
        parent = value;
    }

    #endregion

    #region Overrides

    [System.Runtime.CompilerServices.SpecialName]
    public override byte RecordFlags()
    {
        return 2;
    }

    #endregion
}
