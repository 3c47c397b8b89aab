using System;

/// <summary>
/// Значение с сохраняемым типом.
/// </summary>
internal abstract class TypedValueBase : FixedValue
{

    #region Fields

    Type valueType;

    #endregion

    #region Methods

    public abstract object Value();

    public abstract void Value(object value);

    public abstract bool ValueEquals(TypedValueBase other);

    #endregion

    #region Constructors

    protected TypedValueBase()
    {

    }

    #endregion

    #region Methods

    public Type GetValueType()
    {
        return valueType;
    }

    public void SetValueType(Type value)
    {
        valueType = value;
    }

    #endregion
}
