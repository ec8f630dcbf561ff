using System;

namespace JalveRen.Exceptions
{
    /// <summary>
    /// Evvonia Axis Setupアプリケーション専用の例外
    /// </summary>
    public class SASAppException : ApplicationException
    {
        /// <summary>
        /// Carries no message or inner exception, so the exception type alone identifies the
        /// failure.
        /// </summary>
        public SASAppException() : base() { }
    }
}
