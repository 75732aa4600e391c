namespace GarsaLor
{
    /// <summary>
    /// The kind of a toast; members keep declared values 0 to 3.
    /// </summary>
    public enum ToastType
    {
        Success,
        Warning,
        Error,
        Info
    }
}
