/// <summary>
/// Keeps only bits 24-31 of value by masking with 0xFF000000.
/// </summary>
internal static class ArgbHelper
{
	public static int KeepHighByte(int value)
	{
		return value & -16777216;
	}
}
