namespace Torritix.Pla.P1.MessageClient
{
    using System;

    /// <summary>
    ///  Applies the callback function and returns the decrypted data set by the user.
    /// </summary>
    internal class DecryptionHelper
    {
        private Func<string, string> _decryptor;

        /// <summary>
        ///  Prevents a default instance of the <see cref="DecryptionHelper"/> class from being created.
        /// </summary>
        private DecryptionHelper()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DecryptionHelper"/> class.
        /// </summary>
        /// <param name="decryptionCallback">Callback function that helps to decrypt the data.</param>
        internal DecryptionHelper(Func<string, string> decryptionCallback)
        {
            this._decryptor = decryptionCallback;
        }

        /// <summary>
        /// Decrypts the specified encrypted data.
        /// </summary>
        /// <param name="encryptedData">The encrypted data.</param>
        /// <returns>A decrypted version of the provided data</returns>
        internal string Decrypt(string encryptedData)
        {
            if (this._decryptor != null)
            {
                return this._decryptor(encryptedData);
            }

            return encryptedData;
        }
    }
}
