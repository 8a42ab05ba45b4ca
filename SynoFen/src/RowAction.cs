namespace SynoFen
{
    /// What a product row's button does, by state.
    public enum RowAction
    {
        /// <summary>
        /// The default value, so an unset RowAction means no action.
        /// </summary>
        None,
        Activate,
        Release,
        Trial,
        Buy,
    }
}
