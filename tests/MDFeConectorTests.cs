using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DataTransfer.DTO;
using MDFeX;
using Presentation.Infra.Context;
using RalvaVel;
using RalvaVel.Types.RetMDFe;
using RalvaVel.Types.retEventoMDFe;
using Xunit;
using static DataTransfer.DTO.MDFeDTO;

// Connectors share Context's folder, and the tests of one class never run at the same time.
public class MDFeConectorTests
{
    /// <summary>
    /// Namespace of every element the tests read from the generated and returned XML; without it,
    /// Element lookups return null.
    /// </summary>
    static readonly XNamespace ns = "http://www.portalfiscal.inf.br/mdfe";
    /// <summary>
    /// Access key that no test ever issues, used to exercise the not-found paths of retrieval,
    /// cancellation and closing.
    /// </summary>
    const string ChaveDesconhecida = "35000000000000000000000000000000000000000000";

    /// <summary>
    /// Builds a municipality that is always in SP, so only the IBGE code and the name vary between
    /// tests.
    /// </summary>
    static MunicipioDTO Municipio(string codigo, string nome) => new MunicipioDTO { CodigoIbge = codigo, Nome = nome, UnidadeDaFederacao = new UnidadeDaFederacaoDTO { Sigla = "SP" } };

    /// <summary>
    /// CNPJ and CPF are given with punctuation; later assertions expect the digits only, such as
    /// 12345678000195, so the connector strips the formatting.
    /// </summary>
    static EmpresaDTO Empresa(bool juridica = true) => new EmpresaDTO { CnpjCpf = juridica ? "12.345.678/0001-95" : "123.456.789-09", IsJuridica = juridica, RazaoSocial = "Transportes Exemplo Ltda", Nome = "Exemplo" };

    static InscricaoEstadualDTO Inscricao(string ambiente = "Homologação") => new InscricaoEstadualDTO
    {
        AmbienteMDFe = ambiente, Numero = "123.456.789.110",
        Endereco = new EnderecoDTO { Logradouro = "Rua A", Numero = "1", Bairro = "Centro", Municipio = Municipio("3550308", "São Paulo") },
    };

    /// <summary>
    /// Plate "ABC-1234" carries a hyphen that the generated XML drops, giving ABC1234; the traction
    /// flag decides whether the vehicle is written as the main vehicle or as a trailer.
    /// </summary>
    static Veiculo Veiculo(bool tracao) => new Veiculo
    {
        IdVeiculo = 7, IsVeiculoDeTracao = tracao, Placa = "ABC-1234", Renavam = "123", Tara = 8000, CapacidadeKg = 20000, TipoDeRodado = "02", TipoDeCarroceria = "02", SiglaDaUF = "SP",
        Proprietario = new Proprietario { Cnpj = "11222333000181", Rntrc = "12345678", Nome = "Dono", InscricaoEstadual = "ISENTO", SiglaDaUF = "SP", TipoDeProprietario = "0" },
    };

    /// <summary>
    /// The CTe key embeds the taker type, so Cte(0) yields "CTe0", which lets unloading assertions
    /// tell CTes apart by key. Each call adds 1000 to vCarga and 12.5 to qCarga.
    /// </summary>
    static CTe Cte(int tomador, string municipio = "3304557") => new CTe
    {
        ChaveDeAcesso = "CTe" + tomador, TipoDeTomador = tomador, CnpjCpfDoRemetente = "12345678909", NomeDoRemetente = "Remetente",
        CnpjCpfDoDestinatario = "11222333000181", NomeDoDestinatario = "Destinatario", CnpjCpfDoTomador = "98765432100", NomeDoTomador = "Tomador",
        ValorLiquidoDaFatura = 1234.5m, ValorDaCarga = 1000m, QuantidadeDeCarga = 12.5m, MunicipioDeDescarga = Municipio(municipio, "Destino"),
    };

    /// <summary>
    /// Baseline manifest that loads without error: one traction vehicle, one driver and one CTe
    /// whose taker type is 0. Tests mutate a fresh copy per case.
    /// </summary>
    static MDFeDTO Manifesto() => new MDFeDTO
    {
        Ambiente = "Homologação", CodigoDaUFDoEmitente = "35", TipoDoEmitente = 1, ModeloDoManifesto = 58, SerieDoManifesto = "1", NumeroDoManifesto = "123",
        CodigoDoManifesto = "1234", Modal = MDFeModalDeTransporte.Rodoviario, TipoDeEmissao = MDFeTipoDeEmissao.Normal,
        ProcessoDeEmissao = MDFeProcessoDeEmissao.AplicativoDoContribuinte, VersaoDoProcessoDeEmissao = "1.0", SiglaDaUfDeOrigem = "SP", SiglaDaUfDeDestino = "RJ",
        MunicipioDeOrigem = Municipio("3550308", "São Paulo"), VersaoModal = "3.00", TipoDoTransportador = 1,
        Veiculos = { Veiculo(true) }, Condutores = { new Condutor { Nome = "Motorista", Cpf = "12345678909" } }, CTes = { Cte(0) },
    };

    // The access key without its check digit, for Manifesto() issued by Empresa().
    static string Prefixo => "35" + DateTime.Now.ToString("yyMM") + "12345678000195" + "58" + "001" + "000000123" + "1" + "00001234";

    /// <summary>
    /// The connector must be initialized with company and registration before any other call; the
    /// ambiente text chooses the environment.
    /// </summary>
    static MDFeConector Conector(string ambiente = "Homologação")
    {
        var conector = new MDFeConector();
        conector.InicializaComponente(Empresa(), Inscricao(ambiente));
        return conector;
    }

    /// <summary>
    /// Loads the manifest into a fresh connector, renders the batch and descends MDFe then infMDFe,
    /// so tests assert on the manifest body directly.
    /// </summary>
    static XElement Carrega(MDFeDTO mdfe, EmpresaDTO empresa = null)
    {
        MDFeConector conector = Conector();
        conector.CarregaMDFe(mdfe, empresa ?? Empresa(), Inscricao());
        return XElement.Parse(conector.MDFeDataSet.LoteMdfe()).Element(ns + "MDFe").Element(ns + "infMDFe");
    }

    /// <summary>
    /// Loads and transmits the baseline manifest and hands back the protocol, giving later tests an
    /// authorized key and protocol number to act on.
    /// </summary>
    static MDFeConector Autorizado(out TProtMDFe.InfProt protocolo)
    {
        MDFeConector conector = Conector();
        conector.CarregaMDFe(Manifesto(), Empresa(), Inscricao());
        protocolo = conector.TransmiteMDFe().protMDFe.infProt;
        return conector;
    }

    [Fact]
    public void InicializaComponente_desempacota_os_arquivos_e_configura_o_componente()
    {
        // Removing the shared folder forces initialization to unpack the server list, schemas and
        // templates again, so the File.Exists checks prove the unpacking.
        if (Directory.Exists(Context.CaminhoArquivosMDFe)) Directory.Delete(Context.CaminhoArquivosMDFe, true);
        MDFeConector producao = Conector("Produção");
        Assert.True(File.Exists(Context.CaminhoArquivosMDFe + @"\mdfeServidoresProd.ini"));
        Assert.True(File.Exists(Context.CaminhoArquivosMDFe + @"\Esquemas\3.00a\Mapping.txt"));
        Assert.True(File.Exists(Context.CaminhoArquivosMDFe + @"\Templates\3.00a\DAMDFE\Paisagem.rtm"));
        Assert.Equal(AmbienteKindMDFe.akProducao, producao.MDFe.Ambiente);
        // Only the accented spelling selects production; "Producao" without the accent falls back
        // to homologation.
        Assert.Equal(AmbienteKindMDFe.akHomologacao, Conector("Producao").MDFe.Ambiente);
        Assert.Equal("12345678000195", producao.MDFe.CNPJ);
    }

    [Fact]
    public void ConsultaStatusDoServico_responde_em_operacao()
    {
        // The status reply is parsed as XML, and the UF code must match the issuer's registration
        // in SP.
        XElement status = XElement.Parse(Conector().ConsultaStatusDoServico());
        Assert.Equal("107", (string)status.Element(ns + "cStat"));
        Assert.Equal("35", (string)status.Element(ns + "cUF"));
    }

    [Fact]
    public void CarregaMDFe_poe_no_lote_o_manifesto_com_sua_chave()
    {
        MDFeDTO mdfe = Manifesto();
        mdfe.InfoProdutoPredominante = new ProdutoPredominante { TipoDeCarga = 5, Descricao = "Soja", CepCarregamento = "01001000", CepDescarregamento = "20040002" };
        XElement inf = Carrega(mdfe);
        // The Id is "MDFe", then the 43-digit prefix, then one check digit, which is why the
        // pattern ends in a single [0-9].
        Assert.Matches("^MDFe" + Prefixo + "[0-9]$", (string)inf.Attribute("Id"));
        Assert.Equal("3.00", (string)inf.Attribute("versao"));
        Assert.Equal("ABC1234", (string)inf.Element(ns + "rodo").Element(ns + "placa"));
        Assert.Equal("Motorista", (string)inf.Element(ns + "rodo").Element(ns + "condutor").Element(ns + "xNome"));
        Assert.Equal("12345678000195", (string)inf.Element(ns + "autXML").Element(ns + "CNPJ"));
        // The cargo type is padded, and the fields after autXML stand outside it.
        Assert.Equal("05", (string)inf.Element(ns + "tpCarga"));
        // Emission time is written with seconds and a numeric offset, and the next assertion ties
        // that offset to the machine's local zone.
        Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d[+-]\d\d:\d\d$", (string)inf.Element(ns + "dhEmi"));
        Assert.EndsWith(DateTimeOffset.Now.ToString("zzz"), (string)inf.Element(ns + "dhEmi"));
    }

    [Fact]
    public void CarregaMDFe_sem_veiculo_de_tracao_falha()
    {
        MDFeDTO mdfe = Manifesto();
        mdfe.Veiculos[0].IsVeiculoDeTracao = false;
        var erro = Assert.Throws<Exception>(() => Conector().CarregaMDFe(mdfe, Empresa(), Inscricao()));
        Assert.Equal("O MDFe não contém o veículo de tração!", erro.Message);
    }

    [Fact]
    public void CarregaMDFe_de_emitente_pessoa_fisica_usa_o_CPF()
    {
        XElement inf = Carrega(Manifesto(), Empresa(juridica: false));
        // With a person as issuer, "123.456.789-09" is written as the digits 12345678909. Inside
        // the key it is left-padded to 14 digits, giving 00012345678909.
        Assert.Equal("12345678909", (string)inf.Element(ns + "CPF"));
        Assert.Equal("12345678909", (string)inf.Element(ns + "autXML").Element(ns + "CPF"));
        Assert.Contains("00012345678909", (string)inf.Attribute("Id"));
    }

    [Fact]
    public void CarregaMDFe_escreve_contratantes_so_do_prestador_com_CTes_pelo_tomador()
    {
        MDFeDTO mdfe = Manifesto();
        mdfe.CTes = new List<CTe> { Cte(0), Cte(3), Cte(4) };
        // Flattens each infContratante into "Name=value;" pairs joined by spaces, so one string
        // compares the order and the content of all contractors.
        string contratantes() => string.Join(" ", Carrega(mdfe).Descendants(ns + "infContratante").Select(c => string.Concat(c.Elements().Select(e => e.Name.LocalName + "=" + e.Value + ";"))));
        // Taker types 0, 3 and 4 choose the remetente, the destinatario and the tomador of each
        // CTe, in CTe order. The 11-digit documents go out as CPF and the 14-digit one as CNPJ.
        Assert.Equal("CPF=12345678909;xNome=Remetente; CNPJ=11222333000181;xNome=Destinatario; CPF=98765432100;xNome=Tomador;", contratantes());
        // Issuer type 2 writes no contractors, and neither does type 1 with an empty CTe list.
        mdfe.TipoDoEmitente = 2;
        Assert.Equal("", contratantes());
        mdfe.TipoDoEmitente = 1;
        mdfe.CTes.Clear();
        Assert.Equal("", contratantes());
    }

    [Fact]
    public void CarregaMDFe_escreve_o_pagamento_em_infPag_salvo_para_nao_prestador_terceirizado()
    {
        MDFeDTO mdfe = Manifesto();
        mdfe.ContaCorrenteRecebimentoFrete = new ContaCorrente { CodigoDoBanco = "001", CodigoDaAgencia = "1234" };
        mdfe.IsTransportadorTerceirizado = true;
        XElement infPag = Carrega(mdfe).Descendants(ns + "infPag").Single();
        // The CTe's net invoice value 1234.5 becomes both the component and the contract value,
        // written with two decimals as 1234.50.
        Assert.Equal("1234.50", (string)infPag.Element(ns + "Comp").Element(ns + "vComp"));
        Assert.Equal("1234.50", (string)infPag.Element(ns + "vContrato"));
        Assert.Equal("0", (string)infPag.Element(ns + "indPag"));
        Assert.Equal("001", (string)infPag.Element(ns + "codBanco"));
        Assert.Equal("1234", (string)infPag.Element(ns + "codAgencia"));
        // Issuer type 2 with an outsourced carrier omits infPag, while type 2 with a
        // non-outsourced carrier still writes it.
        mdfe.TipoDoEmitente = 2;
        Assert.Empty(Carrega(mdfe).Descendants(ns + "infPag"));
        mdfe.IsTransportadorTerceirizado = false;
        Assert.Single(Carrega(mdfe).Descendants(ns + "infPag"));
    }

    [Fact]
    public void CarregaMDFe_poe_as_averbacoes_dentro_do_seguro()
    {
        MDFeDTO mdfe = Manifesto();
        mdfe.InfoSeguro = new Seguro
        {
            InfoResponsavel = new Responsavel { TipoDeResponsavel = 1, Cnpj = "12345678000195", Cpf = "12345678909" },
            InfoSeguradora = new Seguradora { Nome = "Seguradora", Cnpj = "11222333000181" }, NumeroDaApolice = "999", AverbacoesAsList = { "A1", "A2" },
        };
        XElement seg = Carrega(mdfe).Element(ns + "seg");
        Assert.Equal(new[] { "A1", "A2" }, seg.Elements(ns + "naver").Select(n => (string)n.Element(ns + "nAver")));
        // The responsible party's CNPJ comes first and the insurer's second. With responsible type
        // 1 the CPF is left out even though one was supplied.
        Assert.Equal(new[] { "12345678000195", "11222333000181" }, seg.Elements(ns + "CNPJ").Select(c => (string)c));
        Assert.Null(seg.Element(ns + "CPF"));
    }

    [Fact]
    public void CarregaMDFe_escreve_o_proprietario_so_do_transportador_terceirizado()
    {
        MDFeDTO mdfe = Manifesto();
        mdfe.Veiculos.Add(Veiculo(false));
        XElement inf = Carrega(mdfe);
        // A non-outsourced carrier gets no RNTRC and no tpTransp. The second vehicle has the
        // traction flag off, so it becomes the single veicReboque.
        Assert.Empty(inf.Descendants(ns + "RNTRC"));
        Assert.Null(inf.Element(ns + "tpTransp"));
        Assert.Equal("ABC1234", (string)inf.Descendants(ns + "veicReboque").Single().Element(ns + "placa"));
        mdfe.IsTransportadorTerceirizado = true;
        inf = Carrega(mdfe);
        // Once outsourced, the owner's RNTRC appears once for the traction vehicle and once for
        // the trailer, and tpTransp takes the value 1.
        Assert.Equal(new[] { "12345678", "12345678" }, inf.Descendants(ns + "RNTRC").Select(r => (string)r));
        Assert.Equal("1", (string)inf.Element(ns + "tpTransp"));
    }

    [Fact]
    public void CarregaMDFe_descarrega_as_NFes_antes_dos_CTes_e_soma_com_ponto()
    {
        MDFeDTO mdfe = Manifesto();
        mdfe.CTes.Add(Cte(0, "3303302"));
        // With CTes only, each distinct unloading municipality gets its own infMunDescarga, and
        // the order follows the CTe list.
        Assert.Equal(new[] { "3304557:CTe0", "3303302:CTe0" }, Carrega(mdfe).Elements(ns + "infMunDescarga").Select(d => d.Element(ns + "cMunDescarga").Value + ":" + d.Element(ns + "infCTe").Value));
        mdfe.NotasFiscais.Add(new NotaFiscal
        {
            ChaveDeAcesso = "NFe1", Valor = 500m, Quantidade = 2m, MunicipioDeDescarga = Municipio("3550308", "São Paulo"),
            UnidadesDeTransporte = { new UnidadeDeTransporte { TipoDeUnidade = 1, IdentificacaoDaUnidade = "ABC-1234" } },
        });
        CultureInfo cultura = CultureInfo.CurrentCulture;
        // pt-BR formats decimals with a comma. Asserting dot-separated totals under this culture
        // shows the connector formats independently of the current culture, and the finally block
        // restores the culture for other tests.
        CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
        try
        {
            XElement inf = Carrega(mdfe);
            // Once a NFe is present, only one unloading group remains: the NFe's municipality with
            // no infCTe. The CTes are still counted in qCTe.
            XElement descarga = inf.Elements(ns + "infMunDescarga").Single();
            Assert.Equal("3550308", (string)descarga.Element(ns + "cMunDescarga"));
            Assert.Equal("ABC1234", (string)descarga.Element(ns + "infNFe").Element(ns + "infUnidTransp").Element(ns + "idUnidTransp"));
            Assert.Empty(descarga.Descendants(ns + "infCTe"));
            Assert.Equal("2", (string)inf.Element(ns + "qCTe"));
            Assert.Equal("1", (string)inf.Element(ns + "qNFe"));
            // vCarga is 1000 + 1000 + 500 = 2500.00, and qCarga is 12.5 + 12.5 + 2 = 27.0000, with
            // four decimals.
            Assert.Equal("2500.00", (string)inf.Element(ns + "vCarga"));
            Assert.Equal("27.0000", (string)inf.Element(ns + "qCarga"));
        }
        finally
        {
            CultureInfo.CurrentCulture = cultura;
        }
    }

    [Fact]
    public void TransmiteMDFe_autoriza_o_manifesto()
    {
        Autorizado(out TProtMDFe.InfProt protocolo);
        Assert.Equal("100", protocolo.cStat);
        // The protocol's key is the 43-digit prefix plus one check digit, without the "MDFe"
        // prefix that the Id attribute carries.
        Assert.Matches("^" + Prefixo + "[0-9]$", protocolo.chMDFe);
        Assert.Matches("^[0-9]{15}$", protocolo.nProt);
    }

    [Fact]
    public void ConsultaRecibo_nao_localiza_lote_que_nunca_foi_assincrono()
    {
        // A receipt number that never came from an asynchronous send still gets a reply that
        // echoes it back, instead of an exception.
        var recibo = Conector().ConsultaRecibo("351000000000001");
        Assert.Equal("106", recibo.cStat);
        Assert.Equal("351000000000001", recibo.nRec);
    }

    [Fact]
    public void RecuperaArquivoXmlTransmitido_le_o_manifesto_autorizado()
    {
        MDFeConector conector = Autorizado(out TProtMDFe.InfProt protocolo);
        // The stored file wraps the signed manifest together with its protocol, so both the Id and
        // the nProt are found in one document.
        XElement mdfeProc = XElement.Parse(conector.RecuperaArquivoXmlTransmitido(protocolo.chMDFe));
        Assert.Equal("MDFe" + protocolo.chMDFe, (string)mdfeProc.Descendants(ns + "infMDFe").Single().Attribute("Id"));
        Assert.Equal(protocolo.nProt, (string)mdfeProc.Descendants(ns + "nProt").Single());
        // An unknown key throws FileNotFoundException, while the cancel and close calls below
        // report a status code for the same case.
        Assert.Throws<FileNotFoundException>(() => conector.RecuperaArquivoXmlTransmitido(ChaveDesconhecida));
    }

    [Fact]
    public void GeraArquivoPdf_imprime_o_DAMDFE_com_e_sem_logotipo()
    {
        MDFeConector conector = Autorizado(out TProtMDFe.InfProt protocolo);
        string xml = conector.RecuperaArquivoXmlTransmitido(protocolo.chMDFe);
        byte[] logotipo;
        // A 3 x 2 bitmap is saved as BMP bytes; the PDF is expected to report those dimensions.
        using (var imagem = new Bitmap(3, 2))
        using (var bytes = new MemoryStream())
        {
            imagem.Save(bytes, ImageFormat.Bmp);
            logotipo = bytes.ToArray();
        }
        // ISO-8859-1 maps each byte to one character, so the PDF's text can be searched without
        // decoding failures on binary content.
        string pdf(byte[] logo) => Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(conector.GeraArquivoPdf(xml, logo)));
        string comLogo = pdf(logotipo), semLogo = pdf(null);
        Assert.StartsWith("%PDF", comLogo);
        Assert.Contains(protocolo.chMDFe, comLogo);
        Assert.Contains(protocolo.nProt, comLogo);
        Assert.Contains("Logotipo: 3 x 2", comLogo);
        Assert.Contains(protocolo.chMDFe, semLogo);
        // Passing null as the logo still produces the DAMDFE but omits any logo text.
        Assert.DoesNotContain("Logotipo", semLogo);
    }

    [Fact]
    public void CancelaMDFe_registra_o_cancelamento_do_manifesto_autorizado()
    {
        MDFeConector conector = Autorizado(out TProtMDFe.InfProt protocolo);
        TRetEvento.InfEvento evento = conector.CancelaMDFe(protocolo.chMDFe, protocolo.nProt, "Manifesto emitido por engano").infEvento;
        Assert.Equal("135", evento.cStat);
        Assert.Equal("110111", evento.tpEvento);
        Assert.Equal(protocolo.chMDFe, evento.chMDFe);
        // An unknown key does not throw; the event reply carries the status 217 instead.
        Assert.Equal("217", conector.CancelaMDFe(ChaveDesconhecida, protocolo.nProt, "Manifesto emitido por engano").infEvento.cStat);
    }

    [Fact]
    public void EncerraMDFe_registra_o_encerramento_do_manifesto_autorizado()
    {
        MDFeConector conector = Autorizado(out TProtMDFe.InfProt protocolo);
        TRetEvento.InfEvento evento = conector.EncerraMDFe(protocolo.chMDFe, protocolo.nProt, "33", "3304557").infEvento;
        Assert.Equal("135", evento.cStat);
        Assert.Equal("110112", evento.tpEvento);
        // Closing takes the UF code and the municipality code of the closing place, here 33 and
        // 3304557.
        Assert.Equal("217", conector.EncerraMDFe(ChaveDesconhecida, protocolo.nProt, "33", "3304557").infEvento.cStat);
    }

    [Fact]
    public void AdicionaCondutor_registra_a_inclusao_do_condutor()
    {
        MDFeConector conector = Autorizado(out TProtMDFe.InfProt protocolo);
        // Unlike cancellation and closing, adding a driver returns raw XML, so the test parses it
        // and reads infEvento through the namespace.
        XElement evento = XElement.Parse(conector.AdicionaCondutor(protocolo.chMDFe, protocolo.nProt, "Outro Motorista", "98765432100")).Element(ns + "infEvento");
        Assert.Equal("135", (string)evento.Element(ns + "cStat"));
        Assert.Equal("110114", (string)evento.Element(ns + "tpEvento"));
    }
}
