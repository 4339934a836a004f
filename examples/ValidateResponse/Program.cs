/*
 * Reads a SAML response, an IdP certificate and an optional SP PFX from files named on the command
 * line, then hands them to SamlVerifier.Validate and prints its result and the module handle. It
 * then loads the same base64 response into a Response, decrypting the assertion when it is
 * encrypted, and prints the user and profile values.
 */
using System;
using System.IO;
using Saml;
using SamlValidator;

namespace ValidateResponse
{
    /// <summary>
    /// Plays the native COM host: hands a SAML response to SamlVerifier and prints what it answers.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Exactly five arguments are required; any other count prints usage to stderr and
            // exits with code 2.
            if (args.Length != 5)
            {
                Console.Error.WriteLine("usage: ValidateResponse.exe RESPONSE.xml IDP-CERT.pem SP.pfx|- CLAIM UPN");
                return 2;
            }

            // The SAMLResponse form field carries the response's XML as base64.
            string response = Convert.ToBase64String(File.ReadAllBytes(args[0]));
            string signCertificate = File.ReadAllText(args[1]);
            // "-" sends an empty string in place of the PFX; otherwise the PFX bytes go as base64.
            string decryptCertificate = args[2] == "-" ? "" : Convert.ToBase64String(File.ReadAllBytes(args[2]));

            ISamlVerifier verifier = new SamlVerifier();
            Console.WriteLine("Result: " + verifier.Validate(response, signCertificate, decryptCertificate, args[3], args[4]));
            Console.WriteLine("Module handle: " + verifier.GetSelfModuleHandle());

            Response samlResponse = new Response(signCertificate, decryptCertificate);
            samlResponse.LoadXmlFromBase64(response);
            if (samlResponse.IsEncrtyptedAssertion())
            {
                // Decryption runs before any user or profile value is read.
                samlResponse.TryToDecrypt();
            }

            // args[3] is the same claim name Validate received.
            Console.WriteLine("User: " + samlResponse.GetUser(args[3]));
            Console.WriteLine("Email: " + samlResponse.GetEmail());
            Console.WriteLine("First name: " + samlResponse.GetFirstName());
            Console.WriteLine("Last name: " + samlResponse.GetLastName());
            return 0;
        }
    }
}
