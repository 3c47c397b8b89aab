/// <summary>
/// Declares a type exposing a single parameterless Flush operation with no result.
/// </summary>
internal interface IFlushable
{
    void Flush();
}
