using System;

namespace b
{
    /// <summary>
    /// Thrown when the clean-up after a failed start fails as well; it carries both exceptions.
    /// </summary>
    [Serializable]
    class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public Exception NestedException { get; }
    }
}
