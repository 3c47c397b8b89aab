/// <summary>
/// object
/// </summary>
internal sealed class ObjectValue : DataValue
{

    #region Fields

    object content;

    #endregion

    #region Constructors

    public ObjectValue()
    {

    }

    #endregion

    #region Methods

    public object GetValue()
    {
        return content;
    }

    public void SetValue(object value)
    {
        content = value;
    }

    #endregion

    #region Overrides

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetBoxedValue ()
    {
        return GetValue();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void AssignObject (object value)
    {
        SetValue(value);
    }


    [System.Runtime.CompilerServices.SpecialName]
    public override int Kind ()
    {
        return 23;
    }

    public override DataValue AssignFrom (DataValue parent)
    {
        SetDeclaredType(parent.GetDeclaredType());
        SetValue(parent.GetBoxedValue());
        return this;
    }

    public override DataValue Duplicate ()
    {
        ObjectValue result = new ObjectValue();
        result.SetValue(content);
        result.SetDeclaredType(GetDeclaredType());
        return result;
    }
    #endregion
}
