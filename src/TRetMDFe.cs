using System.Xml.Serialization;

namespace RalvaVel.Types.RetMDFe
{
    /// <summary>
    /// The authority's reply to a manifest sent synchronously (retMDFe, MDF-e 3.00).
    /// </summary>
    [XmlRoot("retMDFe", Namespace = "http://www.portalfiscal.inf.br/mdfe")]
    public class TRetMDFe
    {
        public string tpAmb { get; set; }
        public string cUF { get; set; }
        public string verAplic { get; set; }
        public string cStat { get; set; }
        public string xMotivo { get; set; }
        public TProtMDFe protMDFe { get; set; }
    }
}
