/*
 * Parses a retMDFe reply into TRetMDFe with XmlSerializer, throwing InvalidOperationException on
 * XML that does not fit.
 */
using System.IO;
using System.Xml.Serialization;
using RalvaVel.Types.RetMDFe;

namespace RalvaVel.Services
{
    public static class RetMDFeDeserializer
    {
        public static TRetMDFe Deserialize(string xml)
        {
            return (TRetMDFe)new XmlSerializer(typeof(TRetMDFe)).Deserialize(new StringReader(xml));
        }
    }
}
