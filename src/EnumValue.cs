using System;

/// <summary>
/// Значение перечисления.
/// </summary>
internal sealed class EnumValue : DataValue
{

    #region Fields

    Enum current;

    #endregion

    #region Constructors

    public EnumValue(Enum emum)
    {
        if (emum == null)
        {
            throw new ArgumentException();
        }
        current = emum;
    }

    #endregion

    #region Methods

    public Enum GetEnum()
    {
        return current;
    }

    public void SetEnum(Enum value)
    {
        if (value == null)
        {
            throw new ArgumentException();
        }
        current = value;
    }

    #endregion

    #region Overrides

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetBoxedValue ()
    {
        return GetEnum();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void AssignObject (object value)
    {
        SetEnum((Enum)Enum.Parse(GetEnum().GetType(), value.ToString()));
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override int Kind ()
    {
        return 13;
    }

    public override DataValue AssignFrom(DataValue parent) {
        SetDeclaredType(parent.GetDeclaredType());
        int typeCode = parent.Kind ();
        switch(typeCode) {
        case 13:
            {
                Type ownType = current.GetType();
                Enum other = ((EnumValue)parent).GetEnum ();
                if (other.GetType() == ownType)
                {
                    SetEnum(other);
                }
                else
                {
                    SetEnum((Enum)Enum.ToObject(ownType, other));
                }
            }
            break;
        
        case 5:
            SetEnum((Enum)Enum.ToObject(current.GetType(), ((Int16Value)parent).GetInt16()));
            break;
        
        case 10:
            SetEnum((Enum)Enum.ToObject(current.GetType(), ((Int32Value)parent).GetInt32()));
            break;
        
        case 12:
            SetEnum((Enum)Enum.ToObject(current.GetType(), ((Int64Value)parent).GetInt64()));
            break;
        
        case 22:
            SetEnum((Enum)Enum.ToObject(current.GetType(), ((UInt16Value)parent).GetValue()));
            break;
        
        case 18:
            SetEnum((Enum)Enum.ToObject(current.GetType(), ((UIntValue)parent).GetValue()));
            break;
        
        case 3:
            SetEnum((Enum)Enum.ToObject(current.GetType(), ((UInt64Value)parent).GetUInt64()));
            break;
        
        case 20:
            SetEnum((Enum)Enum.ToObject(current.GetType(), ((SByteValue)parent).GetValue()));
            break;
        
        case 8:
            SetEnum((Enum)Enum.ToObject(current.GetType(), ((ByteValue)parent).GetByte()));
            break;
        
        case 23:
            SetEnum((Enum)Enum.ToObject(current.GetType(), ((ObjectValue)parent).GetValue()));
            break;
        
        default:
            throw new ArgumentOutOfRangeException();
        }
        
        return this;
    }
    public override DataValue Duplicate()
    {
        EnumValue result = new EnumValue(current);
        result.SetDeclaredType(GetDeclaredType());
        return result;
    }

    #endregion
}
