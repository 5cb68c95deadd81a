/*
 * Event argument types for the AES set-key, encrypt and decrypt results. The set-key type carries
 * nothing, while the encrypt and decrypt types each keep the byte array passed to their
 * constructor.
 */
using System;

namespace Bluegiga.BLE.Responses.System
{
    public class AesSetkeyEventArgs : EventArgs
    {
        // no parameters
    }
    public class AesEncryptEventArgs : EventArgs
    {
        public readonly byte[] data;
        public AesEncryptEventArgs(byte[] data)
        {
            this.data = data;
        }
    }
    public class AesDecryptEventArgs : EventArgs
    {
        public readonly byte[] data;
        public AesDecryptEventArgs(byte[] data)
        {
            this.data = data;
        }
    }

}
