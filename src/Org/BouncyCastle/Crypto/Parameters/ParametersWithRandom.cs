using System;

using Org.BouncyCastle.Security;

namespace Org.BouncyCastle.Crypto.Parameters
{
    public class ParametersWithRandom
        : ICipherParameters
    {
        private readonly ICipherParameters	parameters;
        private readonly SecureRandom		random;

        public ParametersWithRandom(
            ICipherParameters	parameters,
            SecureRandom		random)
        {
            // Both arguments are checked right away, so a null parameter fails here and not later
            // inside the cipher.
            if (parameters == null)
                throw new ArgumentNullException("parameters");
            if (random == null)
                throw new ArgumentNullException("random");

            this.parameters = parameters;
            this.random = random;
        }

        /// <summary>
        /// Uses a new SecureRandom when the caller gives none.
        /// </summary>
        public ParametersWithRandom(
            ICipherParameters parameters)
            : this(parameters, new SecureRandom())
        {
        }

        [Obsolete("Use Random property instead")]
        public SecureRandom GetRandom()
        {
            return Random;
        }

        /// <summary>
        /// Never null, because the constructor rejects null.
        /// </summary>
        public SecureRandom Random
        {
            get { return random; }
        }

        /// <summary>
        /// The wrapped parameters, which the cipher unwraps before it uses the key.
        /// </summary>
        public ICipherParameters Parameters
        {
            get { return parameters; }
        }
    }
}
