/*
 * Parses a SAML 2.0 response, can decrypt its assertion, checks its XML signature and expiry, and
 * reads user attributes from it. LoadXml or LoadXmlFromBase64 must run first, because they set
 * m_xmlDoc and the namespace manager that every XPath query uses. For an encrypted assertion,
 * TryToDecrypt builds m_decryptedXmlDoc, a copy of the response with the plaintext assertion in
 * place, and SelectAssertionNode reads from that copy. Signature checks run against the original
 * m_xmlDoc, using the signing certificate loaded in the constructor.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace Saml
{
    public class Response
    {
        XmlDocument m_xmlDoc;
        /// <summary>
        /// Deep copy of the response root with EncryptedAssertion swapped for its decrypted
        /// element; null until TryToDecrypt succeeds.
        /// </summary>
        XmlDocument m_decryptedXmlDoc;
        Certificate m_signCertificate;
        XmlNamespaceManager m_xmlNameSpaceManager;

        /// <summary>
        /// Starts as the AES-256 URL and is overwritten by TryToDecrypt when the EncryptedData
        /// names an algorithm.
        /// </summary>
        string m_sessionKeyAlgorithm = EncryptedXml.XmlEncAES256Url;
        /// <summary>
        /// RSA private key of the decryption certificate; stays null if that certificate could not
        /// be loaded, since the constructor swallows the failure.
        /// </summary>
        readonly RSA m_transportKey;

        public string Xml
        {
            get { return m_xmlDoc.OuterXml; }
        }

        /// <summary>
        /// The signing certificate must load, or its exception escapes. The decryption certificate
        /// may fail silently, since only the decryption path reads m_transportKey.
        /// </summary>
        public Response(string signCertificateStr, string decryptCertificateStr)
        {
            m_signCertificate = new Certificate();
            m_signCertificate.LoadCertificate(signCertificateStr);

            try
            {
                // Expects Base64-encoded certificate bytes; GetRSAPrivateKey yields null when the
                // certificate carries no RSA private key.
                X509Certificate2 decryptCertificate = new X509Certificate2(Convert.FromBase64String(decryptCertificateStr));
                // Load the transport certificate and key
                m_transportKey = decryptCertificate.GetRSAPrivateKey();
            }
            catch (Exception)
            {
            }
        }

        public void LoadXml(string xml)
        {
            m_xmlDoc = new XmlDocument();
            // Whitespace is kept so signed content canonicalizes to the same bytes the signer
            // digested; a null XmlResolver stops external resources from being resolved.
            m_xmlDoc.PreserveWhitespace = true;
            m_xmlDoc.XmlResolver = null;
            m_xmlDoc.LoadXml(xml);
            // Built on this document's NameTable and reused for queries on m_decryptedXmlDoc,
            // where prefixes still resolve by namespace URI.
            m_xmlNameSpaceManager = GetNamespaceManager(); //lets construct a "manager" for XPath queries
        }

        /// <summary>
        /// Unwraps the session key in an xenc:EncryptedKey with m_transportKey and returns a cipher
        /// of the data algorithm holding that key. Only an inline CipherValue is supported; a
        /// CipherReference throws.
        /// </summary>
        private SymmetricAlgorithm ToSymmetricKey(XmlElement encryptedKeyElement, string keyAlgorithm)
        {
            EncryptedKey asymetricEncryptedKey = new EncryptedKey();
            asymetricEncryptedKey.LoadXml(encryptedKeyElement);

            // OAEP is chosen only when the EncryptedKey names the RSA-OAEP URL exactly; a missing
            // EncryptionMethod or any other URL falls to PKCS#1 v1.5.
            bool useOAEP;
            // Check if the EncryptedKey is using RSA-OAEP inside of XmlEnc, (which has its own padding scheme,) or RSA + PKCS#1 padding
            if (asymetricEncryptedKey.EncryptionMethod != null
                && asymetricEncryptedKey.EncryptionMethod.KeyAlgorithm == EncryptedXml.XmlEncRSAOAEPUrl)
                useOAEP = true;
            else
                useOAEP = false;

            if (asymetricEncryptedKey.CipherData.CipherValue != null)
            {
                // Get the appropriate decryption object from the algorithm
                SymmetricAlgorithm symmetricKey = GetKeyInstance(keyAlgorithm);
                // Set the key to the symmetric key contained in the rsaKey
                symmetricKey.Key = EncryptedXml.DecryptKey(
                   asymetricEncryptedKey.CipherData.CipherValue, m_transportKey, useOAEP);

                // Return the decrypted key
                return symmetricKey;
            }
            else
                throw new Exception("Unable to decode CipherData of type \"CipherReference\".");
        }

        /// <summary>
        /// Maps an XML Encryption algorithm URL to a cipher with a matching key size. For example,
        /// the AES-192 URL gives Aes with KeySize 192, while the empty string passed by
        /// ExtractSessionKey(doc) reaches the default branch.
        /// </summary>
        private static SymmetricAlgorithm GetKeyInstance(string algorithm)
        {
            SymmetricAlgorithm myAlgorithm;
            // Get the corresponding algorithm for the URL
            switch (algorithm)
            {
                case EncryptedXml.XmlEncTripleDESUrl:
                    myAlgorithm = TripleDES.Create();
                    break;
                case EncryptedXml.XmlEncAES128Url:
                    myAlgorithm = Aes.Create();
                    myAlgorithm.KeySize = 128;
                    break;
                case EncryptedXml.XmlEncAES192Url:
                    myAlgorithm = Aes.Create();
                    myAlgorithm.KeySize = 192;
                    break;
                case EncryptedXml.XmlEncAES256Url:
                    myAlgorithm = Aes.Create();
                    myAlgorithm.KeySize = 256;
                    break;
                default:
                    // If it isn't any of these, default to Rijndael with a 256-bit key
                    myAlgorithm = Rijndael.Create();
                    myAlgorithm.KeySize = 256;
                    break;
            }

            return myAlgorithm;
        }

        /// <summary>
        /// Returns the first descendant with this local name and namespace in document order, or
        /// null; nested matches count, not just direct children.
        /// </summary>
        private static XmlElement GetElement(string element, string elementNS, XmlElement doc)
        {
            XmlNodeList nodes = doc.GetElementsByTagName(element, elementNS);
            if (nodes.Count == 0)
                return null;
            return (XmlElement)nodes[0];
        }

        /// <summary>
        /// Looks for the key in two places. The first pass takes an EncryptedKey that is a direct
        /// child of the root, which for a response means one placed directly under samlp:Response.
        /// The second runs only if an EncryptedData exists anywhere, and takes the first
        /// EncryptedKey at any depth, such as one nested in the EncryptedData's KeyInfo.
        /// </summary>
        private SymmetricAlgorithm ExtractSessionKey(XmlDocument encryptedAssertionDoc, string keyAlgorithm)
        {
            foreach (XmlNode node in encryptedAssertionDoc.DocumentElement.ChildNodes)
            {
                if (node.LocalName == "EncryptedKey" &&
                    node.NamespaceURI == EncryptedXml.XmlEncNamespaceUrl)
                {
                    return ToSymmetricKey((XmlElement)node, keyAlgorithm);
                }
            }

            if (GetElement("EncryptedData",
                EncryptedXml.XmlEncNamespaceUrl, encryptedAssertionDoc.DocumentElement) != null)
            {
                XmlElement encryptedKeyElement = GetElement("EncryptedKey",
                    EncryptedXml.XmlEncNamespaceUrl, encryptedAssertionDoc.DocumentElement);
                if (encryptedKeyElement != null)
                    return ToSymmetricKey(encryptedKeyElement, keyAlgorithm);
            }

            // Not found!!
            throw new Exception("Unable to locate assertion decryption key.");
        }

        /// <summary>
        /// Determines if the SAML response contains an encrypted assertion.
        /// </summary>
        public bool IsEncrtyptedAssertion()
        {
            // Only an EncryptedAssertion that is a direct child of the samlp:Response root counts;
            // one nested deeper gives false.
            var node = this.m_xmlDoc.SelectSingleNode("/samlp:Response/saml:EncryptedAssertion", this.m_xmlNameSpaceManager);
            return node is XmlElement;
        }

        /// <summary>
        /// Signs the element selected by the given XPath.
        /// </summary>
        public void SignElement(string xpath)
        {
            // The first element the XPath selects is signed.
            XmlElement signElement = this.m_xmlDoc.SelectSingleNode(xpath, this.m_xmlNameSpaceManager) as XmlElement;

            SignedXml signedXml = new SignedXml(signElement);

            RSA signingKey = this.m_signCertificate.cert.GetRSAPrivateKey();
            if (signingKey == null)
                throw new InvalidDataException("Private key required for signing. Please load certificate with private key.");

            signedXml.SigningKey = signingKey;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;

            Reference reference = new Reference();
            // The reference URI is '#' plus the element's ID attribute, so ID="_a1" yields "#_a1";
            // without an ID attribute GetAttribute returns an empty string and the URI is just
            // "#".
            reference.Uri = "#" + signElement.GetAttribute("ID");
            // The enveloped transform strips the signature from the digested content, which is
            // what allows appending it inside signElement afterwards.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(reference);

            KeyInfo keyInfo = new KeyInfo();
            // Embeds the signing certificate so a verifier can take the key from the signature
            // itself.
            keyInfo.AddClause(new KeyInfoX509Data(this.m_signCertificate.cert));
            signedXml.KeyInfo = keyInfo;

            signedXml.ComputeSignature();

            XmlElement xmlDigitalSignature = signedXml.GetXml();

            signElement.AppendChild(xmlDigitalSignature);

            XmlNode oldChild = m_xmlDoc.SelectSingleNode(xpath, this.m_xmlNameSpaceManager);
            oldChild.ParentNode.ReplaceChild(oldChild, signElement);
        }

        private bool IsSignedAssertion()
        {
            var node = this.m_xmlDoc.SelectNodes("//ds:Signature", this.m_xmlNameSpaceManager);

            if (node == null)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Decodes Base64 and reads the bytes as UTF-8 before parsing; an invalid Base64 string
        /// throws FormatException.
        /// </summary>
        public void LoadXmlFromBase64(string response)
        {
            LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(response)));
        }

        /// <summary>
        /// Validates the XML signature in the SAML response.
        /// </summary>
        /// <returns>True if the SAML response is valid, false otherwise.</returns>
        public bool IsValidSign()
        {
            // Only the first ds:Signature in document order is checked, wherever it sits, whether
            // on the root or inside the assertion.
            var nodes = this.m_xmlDoc.SelectNodes("//ds:Signature", this.m_xmlNameSpaceManager);

             //check to see if we actually have a signature to validate
            if (nodes.Count == 0)
                return false;

            SignedXml signedXml = new SignedXml(this.m_xmlDoc);

            signedXml.LoadXml((XmlElement)nodes[0]);

            // With verifySignatureOnly set to true, CheckSignature verifies the signature with the
            // certificate's public key without checking its chain. The reference check then ties
            // the signature to the root or the assertion.
            return signedXml.CheckSignature(this.m_signCertificate.cert, true) && this.ValidateSignatureReference(signedXml);
        }

        /// <summary>
        /// Without an algorithm URL the key takes GetKeyInstance's default Rijndael 256-bit branch.
        /// </summary>
        private SymmetricAlgorithm ExtractSessionKey(XmlDocument encryptedAssertionDoc)
        {
            return ExtractSessionKey(encryptedAssertionDoc, String.Empty);
        }

        /// <summary>
        /// Tries to decrypt the encrypted assertion.
        /// </summary>
        public void TryToDecrypt()
        {

            // Decrypts the first EncryptedData anywhere in the response with the RSA-unwrapped
            // session key. The plaintext becomes the assertion in m_decryptedXmlDoc, while
            // m_xmlDoc stays untouched for signature checks.
            XmlElement encryptedDataElement = GetElement("EncryptedData",
                EncryptedXml.XmlEncNamespaceUrl, m_xmlDoc.DocumentElement);
            EncryptedData encryptedData = new EncryptedData();
            encryptedData.LoadXml(encryptedDataElement);

            SymmetricAlgorithm sessionKey;
            // When EncryptionMethod is present, its URL both selects the cipher and is remembered
            // in m_sessionKeyAlgorithm.
            if (encryptedData.EncryptionMethod != null)
            {
                m_sessionKeyAlgorithm = encryptedData.EncryptionMethod.KeyAlgorithm;
                sessionKey = ExtractSessionKey(m_xmlDoc, encryptedData.EncryptionMethod.KeyAlgorithm);
            }
            else
            {
                sessionKey = ExtractSessionKey(m_xmlDoc);
            }

            EncryptedXml encryptedXml = new EncryptedXml();
            byte[] rgbOutput = encryptedXml.DecryptData(encryptedData, sessionKey);
            XmlDocument decryptedAssertionDoc = new XmlDocument();
            decryptedAssertionDoc.XmlResolver = null;
            decryptedAssertionDoc.PreserveWhitespace = true;

            try
            {
                // Malformed plaintext raises XmlException, which is wrapped below with the parse
                // failure kept as the inner exception.
                decryptedAssertionDoc.Load(new StringReader(Encoding.UTF8.GetString(rgbOutput)));
                m_decryptedXmlDoc = new XmlDocument();
                // Deep-imports the whole response, then swaps its EncryptedAssertion child for the
                // decrypted element, so paths under /samlp:Response/saml:Assertion work on the
                // copy.
                XmlNode importedNode = m_decryptedXmlDoc.ImportNode(this.m_xmlDoc.DocumentElement, true);
                m_decryptedXmlDoc.AppendChild(importedNode);
                m_decryptedXmlDoc.DocumentElement.ReplaceChild(
                    m_decryptedXmlDoc.ImportNode(decryptedAssertionDoc.DocumentElement, true),
                    m_decryptedXmlDoc.SelectSingleNode("/samlp:Response/saml:EncryptedAssertion", this.m_xmlNameSpaceManager));
            }
            catch (XmlException ex)
            {
                decryptedAssertionDoc = null;
                throw new Exception("Unable to parse the decrypted assertion.", ex);
            }
        }

        /// <summary>
        /// Accepts a signature only if it has exactly one reference. Its ID must resolve to the
        /// response root or, for an unencrypted response, to the direct-child saml:Assertion.
        /// </summary>
        private bool ValidateSignatureReference(SignedXml signedXml)
        {

            if (signedXml.SignedInfo.References.Count != 1)
                return false;

            Reference signatableElementReference = (Reference)signedXml.SignedInfo.References[0];

            //a SAML signature references the signed element by its ID
            if (String.IsNullOrEmpty(signatableElementReference.Uri))
                return false;

            //We need to find if the actual referenced URI ID is really the ID of the element being validated.
            string id = signatableElementReference.Uri.Substring(1);
            // The leading '#' was dropped above, so "#_abc" becomes "_abc", which GetIdElement
            // looks up as an ID attribute.
            var referenceNode = signedXml.GetIdElement(m_xmlDoc, id);

            //so if the reference node is the one we want to validate the signature against its fine
            if (referenceNode == m_xmlDoc.DocumentElement)
            {
                return true;
            }

            //an encrypted assertion is only covered by a signature over the whole response
            if (IsEncrtyptedAssertion())
                return false;

            XmlElement assertionElem = this.m_xmlDoc.SelectSingleNode("/samlp:Response/saml:Assertion", this.m_xmlNameSpaceManager) as XmlElement;
            
            //if its not the root - lets see if its the assertion - we don't support validating other elements in saml
            if (assertionElem != referenceNode)
                return false;

            return true;
        }

        public bool IsExpired()
        {
            // Starts at MaxValue, so a response with no NotOnOrAfter never counts as expired.
            DateTime lastValidTime = DateTime.MaxValue;

            var node = this.SelectAssertionNode("/samlp:Response/saml:Assertion/saml:Subject/saml:SubjectConfirmation/saml:SubjectConfirmationData");

            if (node != null && node.Attributes["NotOnOrAfter"] != null)
            {
                // A value such as "2030-01-01T00:00:00Z" parses to local time and ToUniversalTime
                // brings it back to midnight UTC. If parsing fails, TryParse sets
                // DateTime.MinValue, so the response reads as expired.
                DateTime.TryParse(node.Attributes["NotOnOrAfter"].Value, out lastValidTime);
            }

            return DateTime.UtcNow > lastValidTime.ToUniversalTime();
        }

        /// <summary>
        /// An encrypted response is queried through m_decryptedXmlDoc, so TryToDecrypt must have
        /// succeeded first; otherwise the plain response is queried.
        /// </summary>
        private XmlNode SelectAssertionNode(string path)
        {
            if (IsEncrtyptedAssertion())
            {
                return this.m_decryptedXmlDoc.SelectSingleNode(path, this.m_xmlNameSpaceManager);
            }

            return this.m_xmlDoc.SelectSingleNode(path, this.m_xmlNameSpaceManager);
        }

        public string GetNameByClaim(string samlUsernameClaim)
        {
            if (string.IsNullOrEmpty(samlUsernameClaim))
                return null;

            // The claim is spliced into the Name predicate, so "upn" matches
            // saml:Attribute[@Name='upn']; if nothing matches, the claim string itself is tried as
            // a full XPath.
            var node = this.SelectAssertionNode("/samlp:Response/saml:Assertion/saml:AttributeStatement/saml:Attribute[@Name='" + samlUsernameClaim + "']/saml:AttributeValue");

            if (node == null)
            {
                node = this.SelectAssertionNode(samlUsernameClaim);
            }

            if (node != null)
            {
                return node.InnerText;
            }

            return null;
        }

        public string GetName()
        {
            var node = this.SelectAssertionNode("/samlp:Response/saml:Assertion/saml:AttributeStatement/saml:Attribute[@Name='http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name']/saml:AttributeValue");

            if (node != null)
            {
                return node.InnerText;
            }

            return null;
        }

        public string GetNameID()
        {
            var node = this.SelectAssertionNode("/samlp:Response/saml:Assertion/saml:Subject/saml:NameID");

            if (node == null)
                return null;

            return node.InnerText;
        }

        /// <summary>
        /// All three lookups run, then the first non-null wins in the order claim, name attribute,
        /// NameID; an empty string counts as found.
        /// </summary>
        public string GetUser(string usernameClaim)
        {
            string nameByClaim = this.GetNameByClaim(usernameClaim);

            string name = this.GetName();

            string nameId = this.GetNameID();

            if (nameByClaim != null)
                return nameByClaim;

            if (name != null)
                return name;

            return nameId;
        }

        public string GetEmail()
        {
            // Tries the short attribute name first, then the claim URI; first and last name follow
            // the same two-step pattern.
            var node = this.SelectAssertionNode("/samlp:Response/saml:Assertion/saml:AttributeStatement/saml:Attribute[@Name='User.email']/saml:AttributeValue");

            if (node == null)
            {
                node = this.SelectAssertionNode("/samlp:Response/saml:Assertion/saml:AttributeStatement/saml:Attribute[@Name='http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress']/saml:AttributeValue");
            }

            if (node != null)
            {
                return node.InnerText;
            }

            return null;
        }

        public string GetFirstName()
        {
            var node = this.SelectAssertionNode("/samlp:Response/saml:Assertion/saml:AttributeStatement/saml:Attribute[@Name='first_name']/saml:AttributeValue");

            if (node == null)
            {
                node = this.SelectAssertionNode("/samlp:Response/saml:Assertion/saml:AttributeStatement/saml:Attribute[@Name='http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname']/saml:AttributeValue");
            }

            if (node != null)
            {
                return node.InnerText;
            }

            return null;
        }

        public string GetLastName()
        {
            var node = this.SelectAssertionNode("/samlp:Response/saml:Assertion/saml:AttributeStatement/saml:Attribute[@Name='last_name']/saml:AttributeValue");

            if (node == null)
            {
                node = this.SelectAssertionNode("/samlp:Response/saml:Assertion/saml:AttributeStatement/saml:Attribute[@Name='http://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname']/saml:AttributeValue");
            }

            if (node != null)
            {
                return node.InnerText;
            }

            return null;
        }

        private XmlNamespaceManager GetNamespaceManager()
        {
            // The saml and saml2 prefixes share one URI, as do samlp and saml2p, so queries may
            // use either; ds is the XML Signature namespace used to find ds:Signature.
            XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(m_xmlDoc.NameTable);
            xmlNamespaceManager.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            xmlNamespaceManager.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");
            xmlNamespaceManager.AddNamespace("samlp", "urn:oasis:names:tc:SAML:2.0:protocol");
            xmlNamespaceManager.AddNamespace("saml2", "urn:oasis:names:tc:SAML:2.0:assertion");
            xmlNamespaceManager.AddNamespace("saml2p", "urn:oasis:names:tc:SAML:2.0:protocol");
            return xmlNamespaceManager;
        }
    }
}
