// Stand-in for the signed-file validator (Evritra.CertificateValidation), which is not available
// here. A document is trusted when it holds exactly one XML-DSig Signature that verifies with the
// key carried in its own KeyInfo.
using System;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Evritra.CertificateValidation
{
    public enum TrustStatus
    {
        Abort,
        Success,
        Trusted = Success
    }

    public sealed class XMLFileValidator
    {
        public TrustStatus GetTrustStatus(XmlDocument document)
        {
            try
            {
                XmlNodeList signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (signatures.Count != 1)
                {
                    return TrustStatus.Abort;
                }
                var signedXml = new SignedXml(document);
                signedXml.LoadXml((XmlElement)signatures[0]);
                return signedXml.CheckSignature() ? TrustStatus.Success : TrustStatus.Abort;
            }
            catch (Exception)
            {
                return TrustStatus.Abort;
            }
        }

        public TrustStatus GetTrustStatus(string path)
        {
            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            try
            {
                document.Load(path);
            }
            catch (Exception)
            {
                return TrustStatus.Abort;
            }
            return GetTrustStatus(document);
        }
    }
}
