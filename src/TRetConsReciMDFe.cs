/*
 * Every field, cStat included, is kept as text, and the protocol reuses TProtMDFe from the retMDFe
 * types; RetConsReciMDFeDeserializer fills it.
 */
using System.Xml.Serialization;
using RalvaVel.Types.RetMDFe;

namespace RalvaVel.Types.retConsReciMDFe
{
    /// <summary>
    /// The authority's reply to a receipt query (retConsReciMDFe, MDF-e 3.00).
    /// </summary>
    [XmlRoot("retConsReciMDFe", Namespace = "http://www.portalfiscal.inf.br/mdfe")]
    public class TRetConsReciMDFe
    {
        public string tpAmb { get; set; }
        public string verAplic { get; set; }
        public string nRec { get; set; }
        public string cStat { get; set; }
        public string xMotivo { get; set; }
        public string cUF { get; set; }
        /// <summary>
        /// XmlSerializer leaves this null when the reply has no protMDFe element.
        /// </summary>
        public TProtMDFe protMDFe { get; set; }
    }
}
