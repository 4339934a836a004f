/*
 * Tests SamlVerifier and Response against XML fixtures in a Data folder beside the test binaries,
 * with idp.pem as the signing certificate and sp.pfx, as base64, as the decryption key. The
 * Validate cases send base64 XML, sometimes altered first by a regex, and compare the
 * ValidateResult. The Load helper loads and then decrypts, in the same order as the example
 * program, before user and profile values are read. Other cases check the exceptions for a bad
 * signing certificate and for signing without a private key, and check for a nonzero module
 * handle.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Saml;
using SamlValidator;
using Xunit;

namespace SamlValidator.Tests
{
    public class SamlVerifierTests
    {
        /// <summary>
        /// The upn claim value that signed.xml and encrypted.xml are expected to carry.
        /// </summary>
        private const string Upn = "jdoe@example.com";

        /// <summary>
        /// The path of a file of the test data.
        /// </summary>
        private static string DataPath(string name)
        {
            // Resolving against the base directory makes fixture lookup independent of the working
            // directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
        }

        /// <summary>
        /// Reads a file of the test data as text.
        /// </summary>
        private static string Read(string name)
        {
            return File.ReadAllText(DataPath(name));
        }

        /// <summary>
        /// The SP's PFX as base64, as the host hands it to Validate.
        /// </summary>
        private static string SpPfx()
        {
            return Convert.ToBase64String(File.ReadAllBytes(DataPath("sp.pfx")));
        }

        /// <summary>
        /// Loads a fixture into a Response, decrypting it where its assertion is encrypted.
        /// </summary>
        private static Response Load(string name)
        {
            // Uses the same certificate and PFX that Validate receives, so encrypted fixtures can
            // be decrypted.
            Response response = new Response(Read("idp.pem"), SpPfx());
            response.LoadXml(Read(name));
            if (response.IsEncrtyptedAssertion())
            {
                response.TryToDecrypt();
            }
            return response;
        }

        /// <summary>
        /// Swapping the UPN text for mallory and then asking for mallory gives SignInvalid rather
        /// than SignValid, so the altered content fails the signature check; stripping the
        /// ds:Signature element also gives SignInvalid.
        /// </summary>
        [Theory]
        [InlineData("signed.xml", null, null, Upn, ValidateResult.SignValid)]
        [InlineData("signed.xml", null, null, "other@example.com", ValidateResult.WrongUpn)]
        [InlineData("signed.xml", ">" + Upn + "<", ">mallory@example.com<", "mallory@example.com", ValidateResult.SignInvalid)]
        [InlineData("signed.xml", "<ds:Signature .*</ds:Signature>", "", Upn, ValidateResult.SignInvalid)]
        [InlineData("expired.xml", null, null, Upn, ValidateResult.Expired)]
        [InlineData("encrypted.xml", null, null, Upn, ValidateResult.SignValid)]
        public void Validate_ChecksUpnSignatureAndExpiry(string name, string pattern, string replacement, string upn, ValidateResult expected)
        {
            string xml = Read(name);
            // A null pattern leaves the fixture unchanged; Singleline lets "." cross newlines, so
            // the whole signature element is matched.
            if (pattern != null)
            {
                xml = Regex.Replace(xml, pattern, replacement, RegexOptions.Singleline);
            }
            ISamlVerifier verifier = new SamlVerifier();

            ValidateResult result = verifier.Validate(
                Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)), Read("idp.pem"), SpPfx(), "upn", upn);

            Assert.Equal(expected, result);
        }

        /// <summary>
        /// Rows show the fallback: on signed.xml, an empty claim or "mail" gives "name-jdoe", while
        /// "upn" gives the UPN; on encrypted.xml, an empty claim gives "nameid-jdoe".
        /// </summary>
        [Theory]
        [InlineData("signed.xml", "upn", Upn)]
        [InlineData("signed.xml", "", "name-jdoe")]
        [InlineData("signed.xml", "mail", "name-jdoe")]
        [InlineData("encrypted.xml", "", "nameid-jdoe")]
        public void GetUser_FallsBackFromClaimToNameToNameId(string name, string claim, string expected)
        {
            Assert.Equal(expected, Load(name).GetUser(claim));
        }

        [Theory]
        [InlineData("signed.xml", "john.doe@example.com", "John", "Doe")]
        [InlineData("encrypted.xml", "jane.doe@example.com", "Jane", "Roe")]
        public void Profile_IsReadUnderBothAttributeNames(string name, string email, string firstName, string lastName)
        {
            // Each fixture carries its own email and names, and all three must come back after
            // Load.
            Response response = Load(name);

            Assert.Equal(email, response.GetEmail());
            Assert.Equal(firstName, response.GetFirstName());
            Assert.Equal(lastName, response.GetLastName());
        }

        [Fact]
        public void Validate_ThrowsOnASigningCertificateThatIsNeitherCertificateNorPfx()
        {
            string response = Convert.ToBase64String(Encoding.UTF8.GetBytes(Read("signed.xml")));

            // Assert.Throws needs the exact type Exception, so a subclass would fail this test.
            Assert.Throws<Exception>(() => new SamlVerifier().Validate(response, "not a certificate", "", "upn", Upn));
        }

        [Fact]
        public void SignElement_ThrowsWithoutPrivateKey()
        {
            Response response = Load("signed.xml");

            // Signing the root element is expected to throw InvalidDataException for a Response
            // built by Load.
            Assert.Throws<InvalidDataException>(() => response.SignElement("/samlp:Response"));
        }

        [Fact]
        public void GetSelfModuleHandle_ReturnsAHandle()
        {
            ISamlVerifier verifier = new SamlVerifier();

            Assert.NotEqual(IntPtr.Zero, verifier.GetSelfModuleHandle());
        }
    }
}
