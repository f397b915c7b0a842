namespace b
{
    /// <summary>
    /// How far a stage of the module's start-up has gone.
    /// </summary>
    internal enum Progress
    {
        NoWork,
        Started,
        Finished
    }
}
