namespace SoapBox
{
    /// <summary>The keys that edit text, as the window hands them to the editor.</summary>
    internal enum EditKey { Left, Right, Up, Down, Home, End, PageUp, PageDown, Backspace, Delete, Enter, Tab }
}
