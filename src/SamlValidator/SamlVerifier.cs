/*
 * Exposes SAML response checking to COM clients. Validate builds a Response from the Base64
 * response and the two certificate strings, and decrypts an encrypted assertion. It then checks
 * the user, the signature and the expiry in that order, returning the first failing result or
 * SignValid. GetSelfModuleHandle returns the native module handle of this assembly.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using Saml;

namespace SamlValidator
{
    /// <summary>
    /// Fixed GUIDs and DispIds identify the interface, class and methods to COM callers, so
    /// changing them breaks existing registrations.
    /// </summary>
    [Guid("2D5D7A90-C6D8-4DDB-8156-70E39790E8C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface ISamlVerifier
    {
        [DispId(1)]
        ValidateResult Validate(
            string response,
            string certificate,
            string decryptCertificate,
            string samlUsernameClaim,
            string targetUpn);

        [DispId(2)]
        IntPtr GetSelfModuleHandle();
    }

    [Guid("7519A4B0-DD1E-4CE2-8619-7F6E21F22A49")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class SamlVerifier : ISamlVerifier
    {
        public ValidateResult Validate(
            string response, string signCertificate, string decryptCertificate,
            string samlUsernameClaim, string targetUpn)
        {
            try
            {
                Response samlResponse = new Response(signCertificate, decryptCertificate);
                samlResponse.LoadXmlFromBase64(response);

                if (samlResponse.IsEncrtyptedAssertion())
                {
                    samlResponse.TryToDecrypt();
                }

                // Uses ordinal, case-sensitive comparison; a null user from GetUser differs from
                // any non-null targetUpn.
                if (samlResponse.GetUser(samlUsernameClaim) != targetUpn)
                {
                    return ValidateResult.WrongUpn;
                }

                if (!samlResponse.IsValidSign())
                {
                    return ValidateResult.SignInvalid;
                }

                if (samlResponse.IsExpired())
                {
                    return ValidateResult.Expired;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a certificate or parse error, is rethrown with the full
                // exception text as its message for the COM caller.
                throw new Exception(ex.ToString(), ex);
            }

            return ValidateResult.SignValid;
        }

        public IntPtr GetSelfModuleHandle()
        {
            // Marshal.GetHINSTANCE gives the instance handle of the module containing
            // SamlVerifier.
            return Marshal.GetHINSTANCE(typeof(SamlVerifier).Module);
        }
    }

    [ComVisible(true)]
    public enum ValidateResult
    {
        SignValid,
        SignInvalid,
        Expired,
        WrongUpn,
        InvalidParameters,
        UnknownError
    }
}
