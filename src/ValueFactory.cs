using System;
using System.CodeDom;
using System.Runtime.Serialization;


/// <summary>
/// Создаёт обёртки значений по их типу.
/// </summary>
internal static class ValueFactory
{

    #region Methods

    /// <summary>
    /// Проверяет является ли заданный класс наследником указанного.
    /// </summary>
    /// <typeparam name="T">Родительский тип</typeparam>
    /// <param name="type">Проверяемый тип</param>
    ///  <returns>
    ///   True, если это потомок или он эквивалентен, false - если нет.
    ///  </returns>
    static bool IsOfType<T>(Type type)
    {
        Type parent = typeof(T);
        return type == parent || type.IsSubclassOf(parent);
    }

    /// <summary>
    /// Создать экземпляр из значения.
    /// </summary>
    /// <param name="value">Значение.</param>
    /// <param name="type">Тип значения.</param>
    /// <returns>Экземпляр.</returns>
    public static DataValue Create(object value, Type type)
    {
        DataValue result = value as DataValue;
        if (result != null)
        {
            return result;
        }
        if (type == null)
        {
            if (value != null)
            {
                type = value.GetType();
            }
            else
            {
                return new ObjectValue();
            }
        }

        type = TypeMapper.Resolve(type);

        if (type == TypeCache.ReferenceType)
        {
            result = new ObjectValue();
            if (value != null && value.GetType() != TypeCache.ReferenceType)
            {
                result.SetDeclaredType(value.GetType());
            }
        }
        else if (IsOfType<Array>(type))
        {
            result = new ArrayValue();
        }
        else if (IsOfType<string>(type))
        {
            result = new StringValue();
        }
        else if (IsOfType<IntPtr>(type))
        {
            result = new IntPtrValue();
        }
        else if (IsOfType<UIntPtr>(type))
        {
            result = new UIntPtrValue();
        }
        else if (IsOfType<ulong>(type))
        {
            result = new UInt64Value();
        }
        else if (IsOfType<uint>(type))
        {
            result = new UIntValue();
        }
        else if (IsOfType<ushort>(type))
        {
            result = new UInt16Value();
        }
        else if (IsOfType<long>(type))
        {
            result = new Int64Value();
        }
        else if (IsOfType<int>(type))
        {
            result = new Int32Value();
        }
        else if (IsOfType<short>(type))
        {
            result = new Int16Value();
        }
        else if (IsOfType<byte>(type))
        {
            result = new ByteValue();
        }
        else if (IsOfType<sbyte>(type))
        {
            result = new SByteValue();
        }
        else if (IsOfType<double>(type))
        {
            result = new DoubleValue();
        }
        else if (IsOfType<float>(type))
        {
            result = new FloatValue();
        }
        else if (IsOfType<bool>(type))
        {
            result = new BooleanValue();
        }
        else if (IsOfType<char>(type))
        {
            result = new CharValue();
        }
        else if (TypeCache.IsOfGenericDefinition(type))
        {
            result = new ObjectValue();
            result.SetDeclaredType(type);
        }
        else if (IsOfType<Enum>(type))
        {
            Enum flags;
            if (value == null)
            {
                flags = (Enum)Activator.CreateInstance(type);
            }
            else if (type == TypeCache.ArrayType && value is Enum)
            {
                flags = (Enum)value;
            }
            else
            {
                flags = (Enum)Enum.ToObject(type, value);
            }
            result = new EnumValue(flags);
            return result;
        }
        else if (IsOfType<ValueType>(type))
        {
            if (value == null)
            {
                object obj;
                if (type == TypeCache.NullableType)
                {
                    obj = FormatterServices.GetSafeUninitializedObject(TypeCache.NullableType);
                }
                else
                {
                    obj = Activator.CreateInstance(type);
                }
                result = new StructValue(obj);
            }
            else
            {
                if (value.GetType() != type)
                {
                    try
                    {
                        value = Convert.ChangeType(value, type);
                    }
                    catch
                    {
                    }
                }
                result = new StructValue(value);
            }
            return result;
        }
        else
        {
            result = new ObjectValue();
        }

        if (value != null)
        {
            result.AssignObject (value);
        }

        return result;
    }

    #endregion
}
