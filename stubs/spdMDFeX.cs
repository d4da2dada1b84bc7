// Stand-in for the Windows-only MDF-e COM component (spdMDFeX) and, in-process, for the tax
// authority's web services that no machine here can reach, with only the members that
// MDFeConector calls. It signs with a digest instead of a certificate, renders the DAMDFE as a
// plain one-page PDF, and keeps authorized manifests in DiretorioXmlDestinatario. On Windows the
// real interop assembly takes its place.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace MDFeX
{
    public enum AmbienteKindMDFe { akProducao = 1, akHomologacao = 2 }
    public enum CertificadoKind { ctFile }
    public enum ModeloImpressao { miPaisagem }
    public enum ModoOperacaoMDFe { moNormal }
    public enum VersaoManualMDFe { vm30a }
    public enum FormatoExportacaoMDFe { fePDF }

    public class spdMDFeX
    {
        static readonly XNamespace ns = "http://www.portalfiscal.inf.br/mdfe";
        static readonly XNamespace ds = "http://www.w3.org/2000/09/xmldsig#";
        const string CodigosDasUFs = "RO11AC12AM13RR14PA15AP16TO17MA21PI22CE23RN24PB25PE26AL27SE28BA29MG31ES32RJ33SP35PR41SC42RS43MS50MT51GO52DF53";
        static long ultimoProtocolo = DateTime.Now.Ticks % 100000000000000;

        /// <summary>
        /// Apart from Ambiente, UF, DiretorioXmlDestinatario and LogotipoEmitente, this stub only
        /// stores these settings and never reads them, whereas the real component uses them for the
        /// certificate, schema checks, timeouts and server lists.
        /// </summary>
        public string CnpjSoftwareHouse { get; private set; }
        public string TokenSoftwareHouse { get; private set; }
        public AmbienteKindMDFe Ambiente { get; set; }
        public string UF { get; set; }
        public string CNPJ { get; set; }
        public string ArquivoServidoresHom { get; set; }
        public string ArquivoServidoresProd { get; set; }
        public CertificadoKind TipoCertificado { get; set; }
        public string DiretorioEsquemas { get; set; }
        public string DiretorioTemplates { get; set; }
        public string DiretorioLog { get; set; }
        public string DiretorioTemporario { get; set; }
        public string DiretorioLogErro { get; set; }
        public string DiretorioXmlDestinatario { get; set; }
        public string ModeloRetrato { get; set; }
        public string ModeloPaisagem { get; set; }
        public ModeloImpressao ModeloImpressao { get; set; }
        public bool ValidarEsquemaAntesEnvio { get; set; }
        public int MaxSizeLoteEnvio { get; set; }
        public int TimeOut { get; set; }
        public ModoOperacaoMDFe ModoOperacao { get; set; }
        public string NomeCertificado { get; set; }
        public bool AtualizarArquivoServidores { get; set; }
        public string HttpLibs { get; set; }
        public VersaoManualMDFe VersaoManual { get; set; }
        public string LogotipoEmitente { get; set; }

        public void ConfigurarSoftwareHouse(string cnpj, string token)
        {
            CnpjSoftwareHouse = cnpj;
            TokenSoftwareHouse = token;
        }

        /// <summary>
        /// Always reports cStat 107 without contacting anyone, whatever the configuration; the real
        /// component asks the authority's status service.
        /// </summary>
        public string StatusDoServicoMDFe()
        {
            return Resposta("retConsStatServMDFe", Cabecalho, E("cStat", 107), E("xMotivo", "Serviço em Operação"), E("cUF", CodigoDaUF), E("dhRecbto", Agora()));
        }

        /// <summary>
        /// There is no certificate store here: each MDFe gets a Signature that carries the digest
        /// of its infMDFe, which the authority below checks.
        /// </summary>
        public string AssinarMDFe(string lote)
        {
            XDocument xml = XDocument.Parse(lote);
            foreach (XElement mdfe in xml.Descendants(ns + "MDFe"))
            {
                XElement inf = mdfe.Element(ns + "infMDFe");
                mdfe.Add(new XElement(ds + "Signature", new XElement(ds + "SignedInfo", new XElement(ds + "Reference",
                    new XAttribute("URI", "#" + (string)inf.Attribute("Id")), new XElement(ds + "DigestValue", Digest(inf))))));
            }
            return xml.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The authority: authorizes the lot's manifest when its signature matches, and keeps
        /// it with its protocol as "&lt;chave&gt;-mdfe.xml".
        /// </summary>
        public string EnviarMDFeSincrono(string lote)
        {
            XElement mdfe = XDocument.Parse(lote).Descendants(ns + "MDFe").First();
            XElement inf = mdfe.Element(ns + "infMDFe");
            string digest = Digest(inf);
            if ((string)mdfe.Descendants(ds + "DigestValue").FirstOrDefault() != digest)
                return Resposta("retMDFe", Cabecalho, inf.Element(ns + "cUF"), E("cStat", 297), E("xMotivo", "Rejeição: Assinatura difere do calculado"));
            string chave = ((string)inf.Attribute("Id")).Substring(4);
            var protMDFe = new XElement(ns + "protMDFe", new XAttribute("versao", "3.00"), new XElement(ns + "infProt", Cabecalho,
                E("chMDFe", chave), E("dhRecbto", Agora()), E("nProt", NovoProtocolo()), E("digVal", digest), E("cStat", 100), E("xMotivo", "Autorizado o uso do MDF-e")));
            Directory.CreateDirectory(DiretorioXmlDestinatario);
            new XElement(ns + "mdfeProc", new XAttribute("versao", "3.00"), mdfe, protMDFe).Save(DiretorioXmlDestinatario + @"\" + chave + "-mdfe.xml");
            return Resposta("retMDFe", Cabecalho, inf.Element(ns + "cUF"), E("cStat", 100), E("xMotivo", "Autorizado o uso do MDF-e"), protMDFe);
        }

        /// <summary>
        /// Lots are only sent synchronously, so no receipt was ever issued.
        /// </summary>
        public string ConsultarReciboMDFe(string numeroDoRecibo)
        {
            return Resposta("retConsReciMDFe", Cabecalho, E("nRec", numeroDoRecibo), E("cStat", 106), E("xMotivo", "Lote não localizado"), E("cUF", CodigoDaUF));
        }

        /// <summary>
        /// The justification, date and time zone are ignored and the stored manifest file is left
        /// unchanged, so it still reads as authorized afterwards; the real component sends them in
        /// the cancellation event.
        /// </summary>
        public string CancelarMDFe(string chave, string protocolo, string justificativa, string dataHora, string sequencia, string fusoHorario)
        {
            return Evento(chave, protocolo, sequencia, 110111, "Cancelamento");
        }

        /// <summary>
        /// The closing date, state code and municipality are ignored here, while the real component
        /// sends them in the closing event.
        /// </summary>
        public string EncerrarMDFe(string chave, string protocolo, string dataHora, string sequencia, string dataEncerramento, string codigoUF, string codigoMunicipio, string fusoHorario)
        {
            return Evento(chave, protocolo, sequencia, 110112, "Encerramento");
        }

        /// <summary>
        /// The driver's name and CPF are ignored, and no driver is added to the stored manifest.
        /// </summary>
        public string IncluirCondutorMDFe(string chave, string protocolo, string dataHora, string sequencia, string nomeCondutor, string cpfCondutor, string fusoHorario)
        {
            return Evento(chave, protocolo, sequencia, 110114, "Inclusao Condutor");
        }

        /// <summary>
        /// Stands in for the DAMDFE renderer: a one-page PDF with the key, the protocol, the
        /// issuer and the logo's size.
        /// </summary>
        public void ExportarMDFe(string xml, string _, FormatoExportacaoMDFe formato, string arquivoPdf)
        {
            XDocument mdfe = XDocument.Parse(xml);
            XElement inf = mdfe.Descendants(ns + "infMDFe").First();
            var linhas = new List<string> { "DAMDFE", "Chave de acesso: " + ((string)inf.Attribute("Id")).Substring(4) };
            string nProt = (string)mdfe.Descendants(ns + "nProt").FirstOrDefault();
            if (nProt != null) linhas.Add("Protocolo de autorização: " + nProt);
            linhas.Add("Emitente: " + (string)inf.Element(ns + "xNome"));
            if (LogotipoEmitente != null)
                using (var logo = new Bitmap(LogotipoEmitente)) linhas.Add($"Logotipo: {logo.Width} x {logo.Height} pixels");

            string texto = "BT /F1 12 Tf 16 TL 40 560 Td" + string.Concat(linhas.Select(l => " (" + l.Replace(@"\", @"\\").Replace("(", @"\(").Replace(")", @"\)") + ") '")) + " ET";
            string[] objetos =
            {
                "<</Type/Catalog/Pages 2 0 R>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 842 595]/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>",
                "<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>>",
                $"<</Length {texto.Length}>>\nstream\n{texto}\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var posicoes = new List<int>();
            for (int i = 0; i < objetos.Length; i++)
            {
                posicoes.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objetos[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objetos.Length + 1}\n0000000000 65535 f \n");
            foreach (int posicao in posicoes) pdf.Append($"{posicao:D10} 00000 n \n");
            pdf.Append($"trailer\n<</Size {objetos.Length + 1}/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllBytes(arquivoPdf, Encoding.GetEncoding("ISO-8859-1").GetBytes(pdf.ToString()));
        }

        /// <summary>
        /// Registers an event for a manifest that the authority holds under that protocol.
        /// </summary>
        string Evento(string chave, string protocolo, string sequencia, int tpEvento, string xEvento)
        {
            string arquivo = DiretorioXmlDestinatario + @"\" + chave + "-mdfe.xml";
            string nProt = File.Exists(arquivo) ? (string)XDocument.Load(arquivo).Descendants(ns + "nProt").First() : null;
            var infEvento = new XElement(ns + "infEvento", Cabecalho, E("cOrgao", chave.Substring(0, 2)));
            if (nProt == null)
                infEvento.Add(E("cStat", 217), E("xMotivo", "Rejeição: MDF-e não consta na base de dados da SEFAZ"), E("chMDFe", chave));
            else if (nProt != protocolo)
                infEvento.Add(E("cStat", 222), E("xMotivo", "Rejeição: Protocolo de Autorização de Uso difere do cadastrado"), E("chMDFe", chave));
            else
                infEvento.Add(E("cStat", 135), E("xMotivo", "Evento registrado e vinculado a MDF-e"), E("chMDFe", chave), E("tpEvento", tpEvento),
                    E("xEvento", xEvento), E("nSeqEvento", sequencia), E("dhRegEvento", Agora()), E("nProt", NovoProtocolo()));
            return Resposta("retEventoMDFe", infEvento);
        }

        object[] Cabecalho => new object[] { E("tpAmb", (int)Ambiente), E("verAplic", "stubs") };

        string CodigoDaUF => CodigosDasUFs.Substring(CodigosDasUFs.IndexOf(UF) + 2, 2);

        static XElement E(string nome, object valor) => new XElement(ns + nome, valor);

        static string Resposta(string nome, params object[] conteudo) => new XElement(ns + nome, new XAttribute("versao", "3.00"), conteudo).ToString();

        static string Agora() => DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz");

        static string NovoProtocolo() => "9" + (Interlocked.Increment(ref ultimoProtocolo) % 100000000000000).ToString("D14");

        static string Digest(XElement infMDFe)
        {
            using (SHA1 sha1 = SHA1.Create())
                return Convert.ToBase64String(sha1.ComputeHash(Encoding.UTF8.GetBytes(infMDFe.ToString(SaveOptions.DisableFormatting))));
        }
    }
}
