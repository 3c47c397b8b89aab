using System;

/// <summary>
/// Array
/// </summary>
internal sealed class ArrayElementValue : TypedValueBase
{

    #region Fields

    Array array;
    int[] indices;

    #endregion

    #region Constructors

    public ArrayElementValue()
    {

    }

    #endregion

    #region Methods

    public Array GetArray()
    {
        return array;
    }

    public void SetArray(Array value)
    {
        array = value;
    }

    public int[] GetIndices()
    {
        return indices;
    }

    public void SetIndices(int[] value)
    {
        indices = value;
    }

    #endregion

    #region Overrides

    [System.Runtime.CompilerServices.SpecialName]
    public override object Value ()
    {
        return GetArray().GetValue(GetIndices());
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void Value (object value)
    {
        GetArray().SetValue(value, GetIndices());
    }

    public override DataValue Duplicate ()
    {
        ArrayElementValue result = new ArrayElementValue();
        result.SetArray(GetArray());
        result.SetIndices(GetIndices());
        result.SetValueType(GetValueType());
        result.SetDeclaredType(GetDeclaredType());
        return result;
    }


    [System.Runtime.CompilerServices.SpecialName]
    public override int Kind ()
    {
        return 7;
    }

    public override DataValue AssignFrom (DataValue parent)
    {
        SetDeclaredType(parent.GetDeclaredType());
        int typeCode = parent.Kind ();
        if (typeCode == 7)
        {
            ArrayElementValue cast = (ArrayElementValue)parent;
            SetArray(cast.GetArray());
            SetIndices(cast.GetIndices());
            SetValueType(cast.GetValueType());
        }
        else
        {
            throw new ArgumentOutOfRangeException();
        }
        
        return this;
    }

    public override bool ValueEquals (TypedValueBase cmp)
    {
        ArrayElementValue other = (ArrayElementValue)cmp;
        return GetArray() == other.GetArray() && ArrayComparer.ArraysEqual(GetIndices(), other.GetIndices());
    }
    #endregion
}
