using System;

namespace This.ServiceLocation
{
    ///<summary>
    ///The exception that is thrown when an error occurs activating services.
    ///</summary>
    public class ActivationException : Exception
    {
        ///<summary>
        ///Initializes a new instance of the ActivationException class.
        ///</summary>
        public ActivationException()
        {
        }

        ///<summary>
        ///Initializes a new instance of the ActivationException class.
        ///</summary>
        public ActivationException(string message)
            : base(message)
        {
        }

        ///<summary>
        ///Initializes a new instance of the ActivationException class.
        ///</summary>
        public ActivationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
