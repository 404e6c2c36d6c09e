using System;

namespace Org.BouncyCastle.Crypto
{
    /// <summary>
    /// Bouncy Castle exception for cipher text that fails to decrypt or verify.
    /// </summary>
    [Serializable]
    public class InvalidCipherTextException : CryptoException
    {
        /// <summary>
        /// base constructor.
        /// </summary>
        public InvalidCipherTextException()
        {
        }
        
        /// <summary>
        /// create a InvalidCipherTextException with the given message.
        /// </summary>
        /// <param name="message">the message to be carried with the exception.</param>
        public InvalidCipherTextException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying exception as the inner exception.
        /// </summary>
        public InvalidCipherTextException(string message, Exception exception) : base(message, exception)
        {
        }
    }
}
