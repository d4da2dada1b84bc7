/*
 * Carries one manifest from the caller to CarregaMDFe as plain settable properties, with nested
 * classes for the carried CT-e and NF-e documents, vehicles and their owners, drivers, insurance,
 * predominant product and the freight bank account. Codes are held as the ints or strings the
 * caller supplies, with no validation, and municipalities as MunicipioDTO objects that one caller
 * can share among several fields.
 */
using System.Collections.Generic;

namespace DataTransfer.DTO
{
    /// <summary>
    /// One manifest as CarregaMDFe reads it. The lists start empty, since the totals read
    /// NotasFiscais and CTes even when one of them has nothing.
    /// </summary>
    public class MDFeDTO
    {
        public string Ambiente { get; set; }
        public string CodigoDaUFDoEmitente { get; set; }
        /// <summary>
        /// Takes the numeric code rather than the value object; Program passes
        /// TipoDeEmitenteDeMDFeVO.PrestadorDeServico.Codigo.
        /// </summary>
        public int TipoDoEmitente { get; set; }
        /// <summary>
        /// Program sets 58, the model number of the MDF-e.
        /// </summary>
        public int ModeloDoManifesto { get; set; }
        public string SerieDoManifesto { get; set; }
        public string NumeroDoManifesto { get; set; }
        public string CodigoDoManifesto { get; set; }
        /// <summary>
        /// Modal, TipoDeEmissao and ProcessoDeEmissao hold plain ints, which Program takes from
        /// MDFeModalDeTransporte, MDFeTipoDeEmissao and MDFeProcessoDeEmissao.
        /// </summary>
        public int Modal { get; set; }
        public int TipoDeEmissao { get; set; }
        public int ProcessoDeEmissao { get; set; }
        public string VersaoDoProcessoDeEmissao { get; set; }
        /// <summary>
        /// These states are kept as abbreviations, while the issuer's state goes in
        /// CodigoDaUFDoEmitente as a numeric code, such as Program's "35" for SP.
        /// </summary>
        public string SiglaDaUfDeOrigem { get; set; }
        public string SiglaDaUfDeDestino { get; set; }
        public bool IsTransportadorTerceirizado { get; set; }
        public int TipoDoTransportador { get; set; }
        public MunicipioDTO MunicipioDeOrigem { get; set; }
        /// <summary>
        /// All the route's states share one string rather than a list; Program leaves it null.
        /// </summary>
        public string SiglasDasUFsDoPercurso { get; set; }
        public string VersaoModal { get; set; }
        public string Ciot { get; set; }
        public bool IsResponsavelCiotPessoaFisica { get; set; }
        public string CnpjCpfResponsavelCiot { get; set; }
        public ContaCorrente ContaCorrenteRecebimentoFrete { get; set; }
        public List<CTe> CTes { get; set; } = new List<CTe>();
        public List<NotaFiscal> NotasFiscais { get; set; } = new List<NotaFiscal>();
        public List<Veiculo> Veiculos { get; set; } = new List<Veiculo>();
        public List<Condutor> Condutores { get; set; } = new List<Condutor>();
        /// <summary>
        /// Unlike the lists, these objects start null and stay so unless set, as in Program.
        /// </summary>
        public Seguro InfoSeguro { get; set; }
        public ProdutoPredominante InfoProdutoPredominante { get; set; }
        public string InfoAdicionaisFisco { get; set; }
        public string InfoComplementaresContribuinte { get; set; }

        public class CTe
        {
            /// <summary>
            /// Program's key has 44 digits, the length of a CT-e access key.
            /// </summary>
            public string ChaveDeAcesso { get; set; }
            /// <summary>
            /// 0 is the sender, 3 the recipient; any other code is the tomador.
            /// </summary>
            public int TipoDeTomador { get; set; }
            /// <summary>
            /// Three document-and-name pairs for the parties; Program's code-0 CT-e fills only the
            /// sender's.
            /// </summary>
            public string CnpjCpfDoRemetente { get; set; }
            public string NomeDoRemetente { get; set; }
            public string CnpjCpfDoDestinatario { get; set; }
            public string NomeDoDestinatario { get; set; }
            public string CnpjCpfDoTomador { get; set; }
            public string NomeDoTomador { get; set; }
            public decimal ValorLiquidoDaFatura { get; set; }
            public decimal ValorDaCarga { get; set; }
            public decimal QuantidadeDeCarga { get; set; }
            /// <summary>
            /// Each document names its own unloading municipality, so one manifest can list several
            /// places of unloading.
            /// </summary>
            public MunicipioDTO MunicipioDeDescarga { get; set; }
        }

        public class NotaFiscal
        {
            public string ChaveDeAcesso { get; set; }
            public decimal Valor { get; set; }
            public decimal Quantidade { get; set; }
            public MunicipioDTO MunicipioDeDescarga { get; set; }
            /// <summary>
            /// Starts empty, like the manifest's lists, so a caller can add units with a collection
            /// initializer.
            /// </summary>
            public List<UnidadeDeTransporte> UnidadesDeTransporte { get; set; } = new List<UnidadeDeTransporte>();
        }

        public class UnidadeDeTransporte
        {
            public int TipoDeUnidade { get; set; }
            public string IdentificacaoDaUnidade { get; set; }
        }

        public class Veiculo
        {
            public int IdVeiculo { get; set; }
            /// <summary>
            /// Marks the traction vehicle apart from trailers in the same Veiculos list; Program's
            /// only vehicle is the tractor.
            /// </summary>
            public bool IsVeiculoDeTracao { get; set; }
            public string Placa { get; set; }
            public string Renavam { get; set; }
            public int Tara { get; set; }
            /// <summary>
            /// Both capacities are nullable so either can be absent; Program gives 20000 kg and
            /// leaves the cubic-metre one null.
            /// </summary>
            public int? CapacidadeKg { get; set; }
            public int? CapacidadeM3 { get; set; }
            public string TipoDeRodado { get; set; }
            public string TipoDeCarroceria { get; set; }
            public string SiglaDaUF { get; set; }
            public Proprietario Proprietario { get; set; }
        }

        public class Proprietario
        {
            public string Cpf { get; set; }
            public string Cnpj { get; set; }
            public string Rntrc { get; set; }
            public string Nome { get; set; }
            public string InscricaoEstadual { get; set; }
            public string SiglaDaUF { get; set; }
            public string TipoDeProprietario { get; set; }
        }

        public class Condutor
        {
            public string Nome { get; set; }
            public string Cpf { get; set; }
        }

        public class Seguro
        {
            public Responsavel InfoResponsavel { get; set; }
            public Seguradora InfoSeguradora { get; set; }
            public string NumeroDaApolice { get; set; }
            /// <summary>
            /// Starts empty, so a policy with no averbação still has a list to read.
            /// </summary>
            public List<string> AverbacoesAsList { get; set; } = new List<string>();
        }

        public class Responsavel
        {
            public int TipoDeResponsavel { get; set; }
            public string Cnpj { get; set; }
            public string Cpf { get; set; }
        }

        public class Seguradora
        {
            public string Nome { get; set; }
            public string Cnpj { get; set; }
        }

        public class ProdutoPredominante
        {
            public int TipoDeCarga { get; set; }
            public string Descricao { get; set; }
            public string Gtin { get; set; }
            public string Ncm { get; set; }
            public string CepCarregamento { get; set; }
            public string CepDescarregamento { get; set; }
        }

        public class ContaCorrente
        {
            public string CodigoDoBanco { get; set; }
            public string CodigoDaAgencia { get; set; }
        }
    }
}
