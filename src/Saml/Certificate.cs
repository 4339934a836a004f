/*
 * Turns a certificate given as a string or bytes into the X509Certificate2 held in the public cert
 * field. The string overload reads the content type from the characters taken as bytes. It then
 * loads a plain certificate from those raw characters, or Base64-decodes the string for a PFX.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Saml
{
    class Certificate
    {
        public X509Certificate2 cert;

        public void LoadCertificate(string certificate)
        {
            X509ContentType type = X509Certificate2.GetCertContentType(StringToByteArray(certificate));

            switch (type)
            {
                case X509ContentType.Cert:
                    LoadCertificate(StringToByteArray(certificate));
                    break;

                case X509ContentType.Pfx:
                    LoadCertificate(Convert.FromBase64String(certificate));
                    break;

                default:
                    // Any content type other than Cert or Pfx is rejected.
                    throw new InvalidDataException();
            }
        }

        public void LoadCertificate(byte[] certificate)
        {
            cert = new X509Certificate2(certificate);
        }

        /// <summary>
        /// Keeps only the low 8 bits of each character, so 'A' (0x41) becomes byte 0x41; no text
        /// encoding is applied.
        /// </summary>
        private byte[] StringToByteArray(string st)
        {
            byte[] bytes = new byte[st.Length];
            for (int i = 0; i < st.Length; i++)
            {
                bytes[i] = (byte)st[i];
            }
            return bytes;
        }
    }
}
