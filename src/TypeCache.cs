/*
 * Holds shared Type references; IsOfGenericDefinition reports whether a generic type was built
 * from GenericDefinition, returning false for non-generic types.
 */
using System;

internal static class TypeCache
{
	public static readonly Type ReferenceType;

	public static readonly Type GenericDefinition;

	public static readonly Type NullableType;

	public static readonly Type ArrayType;

	public static bool IsOfGenericDefinition(Type type)
	{
		return type.IsGenericType && type.GetGenericTypeDefinition() == GenericDefinition;
	}
}
