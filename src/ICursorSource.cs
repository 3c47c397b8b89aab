/// <summary>
/// Declares a type that opens and returns an ICursor for iteration.
/// </summary>
internal interface ICursorSource
{
    ICursor OpenCursor();
}
