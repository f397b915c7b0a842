using System;

namespace b
{
    /// <summary>
    /// Thrown when the module fails to start.
    /// </summary>
    [Serializable]
    class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message) : base(message) { }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
    }
}
