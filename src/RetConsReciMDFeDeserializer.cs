/*
 * Parses a retConsReciMDFe reply into TRetConsReciMDFe with XmlSerializer, which throws
 * InvalidOperationException when the XML does not fit that type.
 */
using System.IO;
using System.Xml.Serialization;
using RalvaVel.Types.retConsReciMDFe;

namespace RalvaVel.Services
{
    public static class RetConsReciMDFeDeserializer
    {
        public static TRetConsReciMDFe Deserialize(string xml)
        {
            return (TRetConsReciMDFe)new XmlSerializer(typeof(TRetConsReciMDFe)).Deserialize(new StringReader(xml));
        }
    }
}
