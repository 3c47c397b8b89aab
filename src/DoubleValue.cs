using System;

/// <summary>
/// double
/// </summary>
internal sealed class DoubleValue : DataValue
{

    #region Fields

    double number;

    #endregion

    #region Constructors

    public DoubleValue()
    {

    }

    #endregion

    #region Methods

    public double GetValue()
    {
        return number;
    }

    public void SetValue(double value)
    {
        number = value;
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
        SetValue(Convert.ToDouble(value));
    }

    public override DataValue Duplicate()
    {
        DoubleValue result = new DoubleValue();
        result.SetValue(GetValue());
        result.SetDeclaredType(GetDeclaredType());
        return result;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override int Kind ()
    {
        return 16;
    }

    public override DataValue AssignFrom(DataValue parent) {
        SetDeclaredType(parent.GetDeclaredType());
        switch(parent.Kind ()) {
        case 16:
            SetValue(((DoubleValue)parent).GetValue());
            break;
        
        case 19:
            SetValue((double)((FloatValue)parent).GetValue());
            break;
        
        case 8:
            SetValue((double)((ByteValue)parent).GetByte());
            break;
        
        case 5:
            SetValue((double)((Int16Value)parent).GetInt16());
            break;
        
        case 10:
            SetValue((double)((Int32Value)parent).GetInt32());
            break;
        
        case 12:
            SetValue((double)((Int64Value)parent).GetInt64());
            break;
        
        case 20:
            SetValue((double)((SByteValue)parent).GetValue());
            break;
        
        case 22:
            SetValue((double)((UInt16Value)parent).GetValue());
            break;
        
        case 18:
            SetValue((double)((UIntValue)parent).GetValue());
            break;
        
        case 3:
            SetValue((double)((UInt64Value)parent).GetUInt64());
            break;
        
        case 23:
            SetValue(Convert.ToDouble(((ObjectValue)parent).GetValue()));
            break;
        
        default:
            throw new ArgumentOutOfRangeException();
        }
        
        return this;
    }

    #endregion
}
