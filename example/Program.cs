/*
 * Builds sample data for one road manifest from São Paulo to Rio de Janeiro, with one vehicle, one
 * driver and one CT-e, then takes MDFeConector through a cycle: setup, status query, loading,
 * transmission, XML retrieval, DAMDFE and closing. The retrieval and the closing are keyed on the
 * access key and protocol number from the transmission reply, so those calls can only follow a
 * transmission that returned a protocol.
 */
using System;
using Constants.VO;
using DataTransfer.DTO;
using RalvaVel;
using static DataTransfer.DTO.MDFeDTO;

// A caller's part: fills one manifest, then has MDFeConector authorize, print and close it.
class Program
{
    static void Main()
    {
        // Both municipalities are single objects reused below: São Paulo as address and origin,
        // Rio de Janeiro as the CT-e's unloading place and the closing place.
        var saoPaulo = new MunicipioDTO { CodigoIbge = "3550308", Nome = "São Paulo", UnidadeDaFederacao = new UnidadeDaFederacaoDTO { Sigla = "SP" } };
        var rioDeJaneiro = new MunicipioDTO { CodigoIbge = "3304557", Nome = "Rio de Janeiro", UnidadeDaFederacao = new UnidadeDaFederacaoDTO { Sigla = "RJ" } };
        var empresa = new EmpresaDTO { CnpjCpf = "12.345.678/0001-95", IsJuridica = true, RazaoSocial = "Transportes Exemplo Ltda", Nome = "Exemplo", NomeCertificadoNFe = "Transportes Exemplo" };
        var inscricao = new InscricaoEstadualDTO
        {
            AmbienteMDFe = "Homologação", Numero = "123.456.789.110",
            Endereco = new EnderecoDTO { Logradouro = "Rua Exemplo", Numero = "100", Bairro = "Centro", Cep = "01001-000", Municipio = saoPaulo },
        };
        // The using static of MDFeDTO lets Veiculo, Condutor and CTe go unprefixed, and the bare
        // braces on Veiculos, Condutores and CTes call Add on the lists MDFeDTO already creates,
        // which would fail on a null list.
        var mdfe = new MDFeDTO
        {
            Ambiente = "Homologação", CodigoDaUFDoEmitente = "35", TipoDoEmitente = TipoDeEmitenteDeMDFeVO.PrestadorDeServico.Codigo, ModeloDoManifesto = 58,
            SerieDoManifesto = "1", NumeroDoManifesto = "1", CodigoDoManifesto = "12345678", Modal = MDFeModalDeTransporte.Rodoviario,
            TipoDeEmissao = MDFeTipoDeEmissao.Normal, ProcessoDeEmissao = MDFeProcessoDeEmissao.AplicativoDoContribuinte, VersaoDoProcessoDeEmissao = "1.0",
            SiglaDaUfDeOrigem = "SP", SiglaDaUfDeDestino = "RJ", MunicipioDeOrigem = saoPaulo, VersaoModal = "3.00",
            Veiculos = { new Veiculo { IdVeiculo = 1, IsVeiculoDeTracao = true, Placa = "ABC-1234", Tara = 8000, CapacidadeKg = 20000, TipoDeRodado = "02", TipoDeCarroceria = "02", SiglaDaUF = "SP" } },
            Condutores = { new Condutor { Nome = "Motorista Exemplo", Cpf = "12345678909" } },
            CTes =
            {
                new CTe
                {
                    // With tomador code 0, the sender, only the sender's document and name are
                    // filled; the recipient and tomador pairs stay null.
                    ChaveDeAcesso = "35261211222333000181570010000000011000000010", TipoDeTomador = 0, CnpjCpfDoRemetente = "11222333000181", NomeDoRemetente = "Remetente Exemplo",
                    ValorLiquidoDaFatura = 1500m, ValorDaCarga = 25000m, QuantidadeDeCarga = 12000m, MunicipioDeDescarga = rioDeJaneiro,
                },
            },
        };

        var conector = new MDFeConector();
        conector.InicializaComponente(empresa, inscricao);
        Console.WriteLine("Status do serviço: " + conector.ConsultaStatusDoServico());
        conector.CarregaMDFe(mdfe, empresa, inscricao);
        var autorizacao = conector.TransmiteMDFe();
        var protocolo = autorizacao.protMDFe.infProt;
        Console.WriteLine($"Transmissão: {autorizacao.cStat} {autorizacao.xMotivo}; chave {protocolo.chMDFe}, protocolo {protocolo.nProt}");
        string xml = conector.RecuperaArquivoXmlTransmitido(protocolo.chMDFe);
        Console.WriteLine("DAMDFE: " + conector.GeraArquivoPdf(xml, null));
        // 33 is Rio de Janeiro's state code, the state of the municipality passed with it as the
        // closing place.
        var encerramento = conector.EncerraMDFe(protocolo.chMDFe, protocolo.nProt, "33", rioDeJaneiro.CodigoIbge).infEvento;
        Console.WriteLine($"Encerramento: {encerramento.cStat} {encerramento.xMotivo}; protocolo {encerramento.nProt}");
    }
}
