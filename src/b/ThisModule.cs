namespace b
{
    /// <summary>
    /// Names this module, so that its handle can be found through typeof(ThisModule).Module.
    /// </summary>
    internal class ThisModule
    {
    }
}
