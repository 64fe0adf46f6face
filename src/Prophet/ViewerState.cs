namespace Prophet
{
    /// <summary>
    /// What the viewer is showing; Form1's ViewState setter gives each state its status text.
    /// </summary>
    public enum ViewerState
    {
        Started,
        Error,
        Loading,
        NoBSP,
        SelectorScreen,
        Viewing
    }
}
