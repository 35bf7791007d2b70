using System;

namespace Apiary
{
    /// <summary>
    /// Thrown when the user cancels the device being worked on.
    /// </summary>
    public class UserCancelledException : Exception
    {
        public UserCancelledException(string message) : base(message)
        {
        }
    }
}
