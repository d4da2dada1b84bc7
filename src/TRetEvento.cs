/*
 * Read by RetEventoDeserializer; all reply fields sit in the nested infEvento as strings, and
 * Program prints cStat, xMotivo and nProt after closing a manifest.
 */
using System.Xml.Serialization;

namespace RalvaVel.Types.retEventoMDFe
{
    /// <summary>
    /// The authority's reply to an event: cancelling, closing or adding a driver (retEventoMDFe, MDF-e 3.00).
    /// </summary>
    [XmlRoot("retEventoMDFe", Namespace = "http://www.portalfiscal.inf.br/mdfe")]
    public class TRetEvento
    {
        public InfEvento infEvento { get; set; }

        public class InfEvento
        {
            public string tpAmb { get; set; }
            public string verAplic { get; set; }
            public string cOrgao { get; set; }
            public string cStat { get; set; }
            public string xMotivo { get; set; }
            public string chMDFe { get; set; }
            public string tpEvento { get; set; }
            public string xEvento { get; set; }
            public string nSeqEvento { get; set; }
            public string dhRegEvento { get; set; }
            /// <summary>
            /// The event's own registration protocol, not the manifest's authorization; a reply
            /// without this element leaves it null.
            /// </summary>
            public string nProt { get; set; }
        }
    }
}
