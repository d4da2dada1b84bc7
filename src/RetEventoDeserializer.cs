/*
 * Parses a retEventoMDFe reply into TRetEvento with XmlSerializer, throwing
 * InvalidOperationException on XML that does not fit.
 */
using System.IO;
using System.Xml.Serialization;
using RalvaVel.Types.retEventoMDFe;

namespace RalvaVel.Services
{
    public static class RetEventoDeserializer
    {
        public static TRetEvento Deserialize(string xml)
        {
            return (TRetEvento)new XmlSerializer(typeof(TRetEvento)).Deserialize(new StringReader(xml));
        }
    }
}
