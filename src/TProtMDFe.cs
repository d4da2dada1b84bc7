/*
 * Holds a protocol's infProt, shared by TRetMDFe and TRetConsReciMDFe; Program reads chMDFe and
 * nProt from it to fetch the sent XML and to close the manifest, and cStat stays text.
 */
namespace RalvaVel.Types.RetMDFe
{
    /// <summary>
    /// The authorization protocol of one manifest (protMDFe).
    /// </summary>
    public class TProtMDFe
    {
        public InfProt infProt { get; set; }

        public class InfProt
        {
            public string tpAmb { get; set; }
            public string verAplic { get; set; }
            public string chMDFe { get; set; }
            public string dhRecbto { get; set; }
            public string nProt { get; set; }
            public string digVal { get; set; }
            public string cStat { get; set; }
            public string xMotivo { get; set; }
        }
    }
}
