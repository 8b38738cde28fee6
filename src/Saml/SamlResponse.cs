/*
 * Checks and reads a SAML response signed by an identity provider. Response is built from the
 * provider's certificate bytes, which Certificate wraps, and its constructor first registers
 * RSAPKCS1SHA256SignatureDescription so that RSA-SHA256 signatures can be verified. Callers then
 * load the XML (plain, Base64, or Base64 of deflated data), call IsValid, and only after it
 * returns true read the name id or attributes. Those readers use the assertion element that
 * IsValid stored. Loading a new document clears that element, so each document must be validated
 * again before it is read.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using ICSharpCode.SharpZipLib.Zip.Compression;
using System;
using System.Globalization;
using System.Text;
using System.Xml;

namespace Saml
{
    /// <summary>
    /// Maps the RSA-SHA256 signature method to the RSA PKCS#1 v1.5 formatter and deformatter, with
    /// SHA-256 as the hash.
    /// </summary>
    public sealed class RSAPKCS1SHA256SignatureDescription : SignatureDescription
    {
        private static bool _initialized;

        public RSAPKCS1SHA256SignatureDescription()
        {
            KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
            DigestAlgorithm = typeof(SHA256Managed).FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            RSAPKCS1SignatureDeformatter item = new RSAPKCS1SignatureDeformatter(key);
            // SetHashAlgorithm picks the digest the deformatter expects; without it the RSA check
            // would not be tied to SHA-256.
            item.SetHashAlgorithm("SHA256");
            return item;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            RSAPKCS1SignatureFormatter item = new RSAPKCS1SignatureFormatter(key);
            item.SetHashAlgorithm("SHA256");
            return item;
        }

        /// <summary>
        /// Registers this description under the XML-DSig rsa-sha256 URI, so that SignedXml resolves
        /// that SignatureMethod to this class; the flag limits registration to the first call.
        /// </summary>
        public static void Init()
        {
            if (!_initialized)
            {
                CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), new string[] { "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256" });
            }
            _initialized = true;
        }
    }

    public class Certificate
    {
        public X509Certificate2 cert;
        public void LoadCertificate(string certificate)
        {
            LoadCertificate(StringToByteArray(certificate));
        }

        public void LoadCertificate(byte[] certificate)
        {
            cert = new X509Certificate2(certificate);
        }

        /// <summary>
        /// Copies each char to one byte, keeping only its low eight bits, so the string must
        /// already hold one byte per char.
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
    /// <summary>
    /// The identity provider's SAML 2.0 response (HTTP-POST binding, or deflated as in the redirect binding): valid
    /// when it carries exactly one signature, made with the configured certificate's key over the whole Response or
    /// its Assertion, and the assertion has not expired. Name id and attributes are read from the signed part only.
    /// </summary>
    public class Response
    {
        private const string ProtocolNs = "urn:oasis:names:tc:SAML:2.0:protocol";
        private const string AssertionNs = "urn:oasis:names:tc:SAML:2.0:assertion";

        private readonly Certificate certificate;
        private XmlDocument xmlDoc;
        private XmlNamespaceManager nsManager;
        private XmlElement assertion;

        /// <summary>
        /// Init runs before any signature can be checked, so the rsa-sha256 method is known to
        /// SignedXml.
        /// </summary>
        public Response(byte[] certificate)
        {
            RSAPKCS1SHA256SignatureDescription.Init();
            this.certificate = new Certificate();
            this.certificate.LoadCertificate(certificate);
        }

        public void LoadXmlFromBase64(string response)
        {
            byte[] data = Convert.FromBase64String(response);
            string xml = Encoding.UTF8.GetString(data).TrimStart();
            // Text that does not begin with '<' after trimming is taken as raw deflate data, as in
            // the redirect binding.
            if (!xml.StartsWith("<"))
            {
                // The true argument tells the inflater there is no zlib header or checksum around
                // the deflate data.
                Inflater inflater = new Inflater(true);
                inflater.SetInput(data);
                byte[] buffer = new byte[4096];
                System.IO.MemoryStream inflated = new System.IO.MemoryStream();
                int count;
                // Inflate returns the number of bytes written into the 4096-byte buffer; the loop
                // ends when it yields none.
                while ((count = inflater.Inflate(buffer)) > 0)
                {
                    inflated.Write(buffer, 0, count);
                }
                xml = Encoding.UTF8.GetString(inflated.ToArray());
            }
            LoadXml(xml);
        }

        public void LoadXml(string xml)
        {
            xmlDoc = new XmlDocument();
            // Signature digests cover the exact text, so whitespace must stay as received or
            // CheckSignature would fail.
            xmlDoc.PreserveWhitespace = true;
            // With no resolver, the parser fetches no external entities or DTDs.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(xml);
            nsManager = new XmlNamespaceManager(xmlDoc.NameTable);
            nsManager.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            nsManager.AddNamespace("samlp", ProtocolNs);
            nsManager.AddNamespace("saml", AssertionNs);
            // Clearing the stored assertion forces IsValid to run again before GetNameID or
            // GetAttributeValues.
            assertion = null;
        }

        public bool IsValid()
        {
            // Exactly one signature anywhere in the document is required, so a second signed copy
            // cannot sit beside the checked one.
            XmlNodeList signatures = xmlDoc.SelectNodes("//ds:Signature", nsManager);
            if (signatures.Count != 1)
            {
                return false;
            }
            XmlElement signature = (XmlElement)signatures[0];
            SignedXml signedXml = new SignedXml(xmlDoc);
            signedXml.LoadXml(signature);
            // Only one reference is accepted, and it must point to a same-document ID (such as
            // "#_abc"), so exactly one known element is verified.
            if (signedXml.SignedInfo.References.Count != 1)
            {
                return false;
            }
            string uri = ((Reference)signedXml.SignedInfo.References[0]).Uri;
            if (uri == null || !uri.StartsWith("#"))
            {
                return false;
            }
            // The signed element must be the signature's parent, and the only element with that ID.
            XmlNodeList targets = xmlDoc.SelectNodes("//*[@ID='" + uri.Substring(1).Replace("'", "") + "']");
            if (targets.Count != 1 || targets[0] != signature.ParentNode)
            {
                return false;
            }
            XmlElement signed = (XmlElement)targets[0];
            // When the whole Response is signed, data is read from its single direct child
            // Assertion; a Response with zero or two assertions fails.
            if (signed == xmlDoc.DocumentElement && signed.LocalName == "Response" && signed.NamespaceURI == ProtocolNs)
            {
                XmlNodeList assertions = signed.SelectNodes("saml:Assertion", nsManager);
                if (assertions.Count != 1)
                {
                    return false;
                }
                signed = (XmlElement)assertions[0];
            }
            else if (signed.LocalName != "Assertion" || signed.NamespaceURI != AssertionNs || xmlDoc.SelectNodes("//saml:Assertion", nsManager).Count != 1)
            {
                return false;
            }
            // The true argument checks only the signature value against the certificate's key; the
            // certificate chain is not built or checked.
            if (!signedXml.CheckSignature(certificate.cert, true))
            {
                return false;
            }
            XmlElement conditions = (XmlElement)signed.SelectSingleNode("saml:Conditions", nsManager);
            // The assertion counts as expired when NotOnOrAfter is at or before now: a value of
            // 10:00:00Z fails from 10:00:00 UTC on. A missing Conditions element or attribute
            // counts as not expired.
            if (conditions != null && conditions.HasAttribute("NotOnOrAfter") &&
                DateTime.Parse(conditions.GetAttribute("NotOnOrAfter"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) <= DateTime.UtcNow)
            {
                return false;
            }
            // Only at this point is the assertion stored for the readers.
            assertion = signed;
            return true;
        }

        /// <summary>The subject's name id of the assertion IsValid checked.</summary>
        public string GetNameID()
        {
            XmlNode node = validAssertion().SelectSingleNode("saml:Subject/saml:NameID", nsManager);
            return node != null ? node.InnerText.Trim() : null;
        }

        /// <summary>The values of the named attribute, or null when the assertion has no such attribute.</summary>
        public string[] GetAttributeValues(string name)
        {
            XmlNodeList attributes = validAssertion().SelectNodes("saml:AttributeStatement/saml:Attribute", nsManager);
            foreach (XmlElement attribute in attributes)
            {
                if (attribute.GetAttribute("Name") == name)
                {
                    XmlNodeList values = attribute.SelectNodes("saml:AttributeValue", nsManager);
                    string[] result = new string[values.Count];
                    for (int i = 0; i < values.Count; i++)
                    {
                        result[i] = values[i].InnerText.Trim();
                    }
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Throws unless IsValid has returned true since the last load.
        /// </summary>
        private XmlElement validAssertion()
        {
            if (assertion == null)
            {
                throw new InvalidOperationException("The SAML response was not validated");
            }
            return assertion;
        }
    }
}
