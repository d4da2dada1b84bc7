/*
 * Builds, signs and sends MDF-e manifests through two COM components. MDFe holds the service
 * settings and does signing, transmission, events and PDF export, while MDFeDataSet collects the
 * manifest fields and renders them as a batch XML. InicializaComponente must run first. It unpacks
 * or refreshes the support files from MDFe.zip, points both components at them and creates the
 * datasets. CarregaMDFe then writes one manifest record from the DTOs, and TransmiteMDFe turns the
 * saved dataset into a batch, signs it and sends it synchronously. The receipt query, cancel,
 * close and add-driver calls work from the access key and protocol the service returned, and most
 * responses are deserialized into typed return objects.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using DataTransfer.DTO;
using Facilities.classes;
using RalvaVel.Services;
using RalvaVel.Types.RetMDFe;
using RalvaVel.Types.retConsReciMDFe;
using RalvaVel.Types.retEventoMDFe;
using Infra.TypeExtension;
using MDFeX;
using Presentation.Infra.Context;
using spdMdfeDatasetX;
using Constants.VO;
using static DataTransfer.DTO.MDFeDTO;

namespace RalvaVel
{
    /// <summary>
    /// Wraps one configured pair of components. Every public method other than InicializaComponente
    /// relies on the settings that method puts on this same instance.
    /// </summary>
    public class MDFeConector
    {
        /// <summary>
        /// Each connector creates its own COM instances through the interop coclasses, so every
        /// instance carries its own configuration. Creation throws if the component is not
        /// registered on the machine.
        /// </summary>
        public MDFeX.spdMDFeX MDFe { get; } = new MDFeX.spdMDFeX();
        /// <summary>
        /// Accumulates the fields of each manifest between Include and Save, and LoteMdfe turns
        /// them into batch XML. Its mapping file is located through MDFe.DiretorioEsquemas, so it
        /// can only be configured after that property is set.
        /// </summary>
        public spdMdfeDatasetX.spdMdfeDatasetX MDFeDataSet { get; } = new spdMdfeDatasetX.spdMdfeDatasetX();

        /// <summary>
        /// The local offset now, as ±hh:mm: "-03:00", "+00:00" or "+05:30".
        /// </summary>
        public string UtcOffset => DateTimeOffset.Now.ToString("zzz"); //-03:00

        /// <summary>
        /// The order here matters. verificaArquivos runs first so the directories and files exist
        /// before any path is assigned, and the dataset block at the end reads
        /// MDFe.DiretorioEsquemas, so it has to follow the MDFe settings.
        /// </summary>
        public void InicializaComponente(EmpresaDTO empresa, InscricaoEstadualDTO inscricaoEstadual)
        {
            verificaArquivos();

            // This is the first call on the component, ahead of every other setting. Its arguments
            // are passed exactly as written.
            MDFe.ConfigurarSoftwareHouse("00000000000000", "SOFTWARE_HOUSE_TOKEN");
            // Only the exact, accented, case-sensitive text "Produção" selects 1. Anything else
            // gives 2, including "producao", "PRODUÇÃO", an empty string or null.
            MDFe.Ambiente = (AmbienteKindMDFe)((inscricaoEstadual.AmbienteMDFe == "Produção") ? 1 : 2);
            MDFe.UF = inscricaoEstadual.Endereco.Municipio.UnidadeDaFederacao.Sigla;
            MDFe.CNPJ = empresa.CnpjCpf.DesformataCnpjCpf();
            // Each path is the base folder plus a segment that begins with a backslash, so
            // Context.CaminhoArquivosMDFe is expected to have no trailing separator.
            MDFe.ArquivoServidoresHom = Context.CaminhoArquivosMDFe + @"\mdfeServidoresHom.ini";
            MDFe.ArquivoServidoresProd = Context.CaminhoArquivosMDFe + @"\mdfeServidoresProd.ini";
            // The certificate comes from a file, and NomeCertificado below says which one.
            MDFe.TipoCertificado = CertificadoKind.ctFile;
            MDFe.DiretorioEsquemas = Context.CaminhoArquivosMDFe + @"\Esquemas";
            MDFe.DiretorioTemplates = Context.CaminhoArquivosMDFe + @"\Templates";
            MDFe.DiretorioLog = Context.CaminhoArquivosMDFe + @"\Log\";
            MDFe.DiretorioTemporario = Context.CaminhoArquivosMDFe + @"\Temporario";
            MDFe.DiretorioLogErro = Context.CaminhoArquivosMDFe + @"\LogErro";
            MDFe.DiretorioXmlDestinatario = Context.CaminhoArquivosMDFe + @"\XmlDestinatario";
            // The DAMDFE templates, VersaoManual vm30a and the 3.00a mapping path all refer to the
            // same layout version, so changing the version means changing all three together.
            MDFe.ModeloRetrato = Context.CaminhoArquivosMDFe + @"\Templates\3.00a\DAMDFE\Retrato.rtm";
            MDFe.ModeloPaisagem = Context.CaminhoArquivosMDFe + @"\Templates\3.00a\DAMDFE\Paisagem.rtm";
            // Of the two templates set above, only the landscape one is used for printing.
            MDFe.ModeloImpressao = ModeloImpressao.miPaisagem;//Escolha se o DAMDFE deve ser no modelo Paisagem ou Retrato
            MDFe.ValidarEsquemaAntesEnvio = true;
            MDFe.MaxSizeLoteEnvio = 100;
            MDFe.TimeOut = 0;
            MDFe.ModoOperacao = ModoOperacaoMDFe.moNormal;
            MDFe.NomeCertificado = empresa.NomeCertificadoNFe;
            MDFe.AtualizarArquivoServidores = true;
            // This comma-separated list is handed to the component unchanged.
            MDFe.HttpLibs = "wininet,sbb";
            MDFe.VersaoManual = VersaoManualMDFe.vm30a;

            // This must agree with the "3.00" that CarregaMDFe writes into Versao_2.
            MDFeDataSet.Versao = "3.00";
            MDFeDataSet.ConfigSection = "XMLENVIO";
            MDFeDataSet.MappingFileName = MDFe.DiretorioEsquemas + @"\3.00a\Mapping.txt";
            // The datasets have to exist before CarregaMDFe calls Include.
            MDFeDataSet.CreateDatasets();
            // Every batch built from this instance uses the same id.
            MDFeDataSet.IdLote = "1";
        }

        /// <summary>
        /// The raw text response is returned without deserializing it, unlike the other service
        /// calls.
        /// </summary>
        public string ConsultaStatusDoServico()
        {
            return MDFe.StatusDoServicoMDFe();
        }

        /// <summary>
        /// Include opens a new record and Save commits it at the end. Each local function below
        /// writes its group, and every IncludePart is paired with a SavePart of the same name.
        /// Parts nest: infNFe sits inside infMunDescarga, Comp inside infPag, and every road
        /// subgroup inside rodo, so each open part must be closed before its parent is. If there is
        /// no traction vehicle an exception is thrown partway through, and Save is never reached.
        /// </summary>
        public void CarregaMDFe(MDFeDTO mdfe, EmpresaDTO empresa, InscricaoEstadualDTO inscricaoEstadualDoEmitente)
        {
            MDFeDataSet.Include();

            carregaIdentificacaoDoMDFe();
            carregaMunicipioDeOrigem();
            // The route states are written only when the list is non-blank. Likewise, the
            // insurance and predominant product groups below are written only when their objects
            // are present.
            if (!string.IsNullOrWhiteSpace(mdfe.SiglasDasUFsDoPercurso)) carregaEstadosDoPercurso();
            carregaEmitente();
            carregaModalRodoviario();
            carregaMunicipiosDeDescarga();
            if (mdfe.InfoSeguro != null) carregaSeguro();
            carregaTotalizadores();
            carregaAutorizados();
            if (mdfe.InfoProdutoPredominante != null) carregaProdutoPredominante();
            carregaInformacoesAdicionais();
            carregaResponsavelTecnico();

            MDFeDataSet.Save();

            // Writes the identification fields. The environment code is taken from the DTO through
            // ambiente(), not from MDFe.Ambiente.
            void carregaIdentificacaoDoMDFe()
            {
                MDFeDataSet.SetFieldAsString("Versao_2", "3.00");
                MDFeDataSet.SetFieldAsString("cUF_5", mdfe.CodigoDaUFDoEmitente);
                MDFeDataSet.SetFieldAsInteger("tpAmb_6", ambiente());
                MDFeDataSet.SetFieldAsInteger("tpEmit_7", mdfe.TipoDoEmitente);
                MDFeDataSet.SetFieldAsInteger("mod_8", mdfe.ModeloDoManifesto);
                MDFeDataSet.SetFieldAsString("serie_9", mdfe.SerieDoManifesto);
                MDFeDataSet.SetFieldAsString("nMDF_10", mdfe.NumeroDoManifesto);
                MDFeDataSet.SetFieldAsString("cMDF_11", mdfe.CodigoDoManifesto);
                MDFeDataSet.SetFieldAsInteger("modal_13", mdfe.Modal);
                // This is the local wall-clock time to the second, followed by UtcOffset. For
                // example, 14:05:09 in a -03:00 zone becomes "…T14:05:09-03:00".
                MDFeDataSet.SetFieldAsString("dhEmi_14", string.Format("{0:yyyy-MM-dd'T'HH:mm:ss}{1}", DateTime.Now, UtcOffset));
                MDFeDataSet.SetFieldAsInteger("tpEmis_15", mdfe.TipoDeEmissao);
                MDFeDataSet.SetFieldAsInteger("procEmi_16", mdfe.ProcessoDeEmissao);
                MDFeDataSet.SetFieldAsString("verProc_17", mdfe.VersaoDoProcessoDeEmissao);
                MDFeDataSet.SetFieldAsString("UFIni_18", mdfe.SiglaDaUfDeOrigem);
                MDFeDataSet.SetFieldAsString("UFFim_19", mdfe.SiglaDaUfDeDestino);
                // The transporter type is written only for an outsourced carrier. In every other
                // case the field stays unset.
                if (mdfe.IsTransportadorTerceirizado) MDFeDataSet.SetFieldAsInteger("tpTransp_20", mdfe.TipoDoTransportador);
            }

            void carregaMunicipioDeOrigem()
            {
                // There is exactly one loading municipality, so there is a single infMunCarrega
                // part.
                MDFeDataSet.IncludePart("infMunCarrega");
                MDFeDataSet.SetFieldAsString("cMunCarrega_21", mdfe.MunicipioDeOrigem.CodigoIbge);
                MDFeDataSet.SetFieldAsString("xMunCarrega_22", mdfe.MunicipioDeOrigem.Nome);
                MDFeDataSet.SavePart("infMunCarrega");
            }

            void carregaEstadosDoPercurso()
            {
                // The separator is exactly one space. "SP PR" gives two infPercurso parts in that
                // order, but a doubled, leading or trailing space also yields an empty element,
                // and that becomes its own part too.
                foreach (string uf in mdfe.SiglasDasUFsDoPercurso.Split(' '))
                {
                    MDFeDataSet.IncludePart("infPercurso");
                        MDFeDataSet.SetFieldAsString("UFPer_24", uf);
                    MDFeDataSet.SavePart("infPercurso");
                }
            }

            void carregaEmitente()
            {
                // The key is chosen by IsJuridica, CNPJ_26 for a company and CPF_176 otherwise,
                // while the value is the same unformatted document either way.
                MDFeDataSet.SetFieldAsString(empresa.IsJuridica ? "CNPJ_26" : "CPF_176", empresa.CnpjCpf.DesformataCnpjCpf());
                MDFeDataSet.SetFieldAsString("IE_27", inscricaoEstadualDoEmitente.Numero.RemoveNonNumericChars());
                MDFeDataSet.SetFieldAsString("xNome_28", empresa.RazaoSocial);
                MDFeDataSet.SetFieldAsString("xFant_29", empresa.Nome);
                MDFeDataSet.SetFieldAsString("xLgr_31", inscricaoEstadualDoEmitente.Endereco.Logradouro);
                MDFeDataSet.SetFieldAsString("nro_32", inscricaoEstadualDoEmitente.Endereco.Numero);
                // The complement, CEP, phone and e-mail are optional here and are written only
                // when non-blank. The remaining address fields are always written.
                if (!string.IsNullOrWhiteSpace(inscricaoEstadualDoEmitente.Endereco.Complemento)) MDFeDataSet.SetFieldAsString("xCpl_33", inscricaoEstadualDoEmitente.Endereco.Complemento);
                MDFeDataSet.SetFieldAsString("xBairro_34", inscricaoEstadualDoEmitente.Endereco.Bairro);
                MDFeDataSet.SetFieldAsString("cMun_35", inscricaoEstadualDoEmitente.Endereco.Municipio.CodigoIbge);
                MDFeDataSet.SetFieldAsString("xMun_36", inscricaoEstadualDoEmitente.Endereco.Municipio.Nome);
                if (!string.IsNullOrWhiteSpace(inscricaoEstadualDoEmitente.Endereco.Cep)) MDFeDataSet.SetFieldAsString("CEP_37", inscricaoEstadualDoEmitente.Endereco.Cep.RemoveNonNumericChars());
                MDFeDataSet.SetFieldAsString("UF_38", inscricaoEstadualDoEmitente.Endereco.Municipio.UnidadeDaFederacao.Sigla);
                if (!string.IsNullOrWhiteSpace(empresa.Telefone)) MDFeDataSet.SetFieldAsString("fone_39", empresa.Telefone.RemoveNonNumericChars());
                if (!string.IsNullOrWhiteSpace(empresa.Email)) MDFeDataSet.SetFieldAsString("email_40", empresa.Email);
            }

            // versaoModal is written before the rodo part opens. Every subgroup below is written
            // inside rodo, which stays open until finaliza closes it.
            void carregaModalRodoviario()
            {
                inicializa();
                if (!string.IsNullOrWhiteSpace(mdfe.Ciot)) carregaCIOT();
                carregaContratante();
                carregaPagamento();
                carregaVeiculoDeTracao();
                carregaCondutores();
                carregaReboques();
                carregaLacres();
                finaliza();

                void inicializa()
                {
                    MDFeDataSet.SetFieldAsString("versaoModal_42", mdfe.VersaoModal);
                    MDFeDataSet.IncludePart("rodo");
                }

                void carregaCIOT()
                {
                    MDFeDataSet.IncludePart("infCIOT");
                        MDFeDataSet.SetFieldAsString("CIOT_rodo_3", mdfe.Ciot);
                        // The owner's document goes under the CPF key or the CNPJ key depending on
                        // IsResponsavelCiotPessoaFisica. A null document is written as an empty
                        // string.
                        MDFeDataSet.SetFieldAsString(mdfe.IsResponsavelCiotPessoaFisica ? "CPF_rodo_160" : "CNPJ_rodo_161", mdfe.CnpjCpfResponsavelCiot ?? "");
                    MDFeDataSet.SavePart("infCIOT");
                }

                void carregaContratante()
                {
                    // Contracting parties are listed only for a service-provider emitter that has
                    // at least one CTe. Each CTe gets its own infContratante part, so two CTes
                    // with the same party produce two identical parts.
                    if (mdfe.TipoDoEmitente != TipoDeEmitenteDeMDFeVO.PrestadorDeServico.Codigo) return;
                    if (mdfe.CTes == null) return;
                    if (!mdfe.CTes.Any()) return;
                    foreach (CTe cte in mdfe.CTes)
                    {
                        MDFeDataSet.IncludePart("infContratante");
                            // Tomador code 0 takes the sender's data and 3 takes the recipient's,
                            // while any other code uses the tomador's own fields. A document of
                            // exactly 11 characters is written as CPF and any other length as
                            // CNPJ, so a 14-digit value goes under CNPJ. This assumes the digits
                            // are unformatted.
                            switch (cte.TipoDeTomador)
                            {
                                case 0:
                                    MDFeDataSet.SetFieldAsString(cte.CnpjCpfDoRemetente.Length == 11 ? "CPF_rodo_172" : "CNPJ_rodo_173", cte.CnpjCpfDoRemetente);
                                    MDFeDataSet.SetFieldAsString("xNome_210", cte.NomeDoRemetente);
                                    break;
                                case 3:
                                    MDFeDataSet.SetFieldAsString(cte.CnpjCpfDoDestinatario.Length == 11 ? "CPF_rodo_172" : "CNPJ_rodo_173", cte.CnpjCpfDoDestinatario);
                                    MDFeDataSet.SetFieldAsString("xNome_210", cte.NomeDoDestinatario);
                                    break;
                                default:
                                    MDFeDataSet.SetFieldAsString(cte.CnpjCpfDoTomador.Length == 11 ? "CPF_rodo_172" : "CNPJ_rodo_173", cte.CnpjCpfDoTomador);
                                    MDFeDataSet.SetFieldAsString("xNome_210", cte.NomeDoTomador);
                                    break;
                            }
                        MDFeDataSet.SavePart("infContratante");
                    }
                }

                void carregaPagamento()
                {
                    // Payment data is skipped only when both conditions hold, a non-provider
                    // emitter and an outsourced carrier. A provider always continues, and so does
                    // a non-provider that is not outsourced. Either way at least one CTe is still
                    // required.
                    if (mdfe.TipoDoEmitente != TipoDeEmitenteDeMDFeVO.PrestadorDeServico.Codigo && mdfe.IsTransportadorTerceirizado) return;
                    if (mdfe.CTes == null) return;
                    if (!mdfe.CTes.Any()) return;
                    foreach (CTe cte in mdfe.CTes)
                    {
                        MDFeDataSet.IncludePart("infPag");
                        switch (cte.TipoDeTomador)
                        {
                            case 0:
                                MDFeDataSet.SetFieldAsString(cte.CnpjCpfDoRemetente.Length == 11 ? "CPF_186" : "CNPJ_187", cte.CnpjCpfDoRemetente);
                                MDFeDataSet.SetFieldAsString("xNome_185", cte.NomeDoRemetente);
                                break;
                            case 3:
                                MDFeDataSet.SetFieldAsString(cte.CnpjCpfDoDestinatario.Length == 11 ? "CPF_186" : "CNPJ_187", cte.CnpjCpfDoDestinatario);
                                MDFeDataSet.SetFieldAsString("xNome_185", cte.NomeDoDestinatario);
                                break;
                            default:
                                MDFeDataSet.SetFieldAsString(cte.CnpjCpfDoTomador.Length == 11 ? "CPF_186" : "CNPJ_187", cte.CnpjCpfDoTomador);
                                MDFeDataSet.SetFieldAsString("xNome_185", cte.NomeDoTomador);
                                break;
                        }
                        // One Comp component sits inside each infPag. Its type is the fixed "03"
                        // and its value is the CTe's net invoice amount.
                        MDFeDataSet.IncludePart("Comp");
                            MDFeDataSet.SetFieldAsString("tpComp_194", "03");
                            // The "0.00" format follows the current culture and has no grouping
                            // separator, and replacing the comma forces a decimal point. For
                            // example, 1234.5 formats as "1234,50" under a comma culture and
                            // becomes "1234.50".
                            MDFeDataSet.SetFieldAsString("vComp_195", cte.ValorLiquidoDaFatura.ToString("0.00").Replace(",", "."));
                        MDFeDataSet.SavePart("Comp");
                        // The contract value is the same net amount as the single component above,
                        // and indPag is always "0".
                        MDFeDataSet.SetFieldAsString("vContrato_189", cte.ValorLiquidoDaFatura.ToString("0.00").Replace(",", "."));
                        MDFeDataSet.SetFieldAsString("indPag_190", "0");
                        // The bank and branch are written only when a freight account exists, and
                        // the same account is repeated in every infPag.
                        if (mdfe.ContaCorrenteRecebimentoFrete != null)
                        {
                            MDFeDataSet.SetFieldAsString("codBanco_191", mdfe.ContaCorrenteRecebimentoFrete.CodigoDoBanco);
                            MDFeDataSet.SetFieldAsString("codAgencia_192", mdfe.ContaCorrenteRecebimentoFrete.CodigoDaAgencia);
                        }
                        MDFeDataSet.SavePart("infPag");
                    }
                }

                void carregaVeiculoDeTracao()
                {
                    // The first vehicle flagged as traction is used, and any other
                    // traction-flagged vehicles are ignored here. Every vehicle without the flag
                    // is handled in carregaReboques.
                    var tracao = mdfe.Veiculos.FirstOrDefault(v => v.IsVeiculoDeTracao);
                    // Throwing here leaves the rodo part open and the record unsaved.
                    if (tracao is null) throw new Exception("O MDFe não contém o veículo de tração!");
                    MDFeDataSet.SetFieldAsString("cInt_rodo_5", tracao.IdVeiculo.ToString());
                    // Hyphens are stripped from the plate, so "ABC-1234" becomes "ABC1234".
                    MDFeDataSet.SetFieldAsString("placa_rodo_6", tracao.Placa.Replace("-", ""));
                    if (!string.IsNullOrWhiteSpace(tracao.Renavam)) MDFeDataSet.SetFieldAsString("RENAVAM_10", tracao.Renavam);
                    MDFeDataSet.SetFieldAsInteger("tara_rodo_7", tracao.Tara);
                    // Capacity in kg takes precedence. m³ is written only when there is no kg
                    // value, and nothing at all when both are null.
                    if (tracao.CapacidadeKg != null)
                        MDFeDataSet.SetFieldAsInteger("capKG_rodo_8", tracao.CapacidadeKg.Value);
                    else if (tracao.CapacidadeM3 != null)
                        MDFeDataSet.SetFieldAsInteger("capM3_rodo_9", tracao.CapacidadeM3.Value);
                    MDFeDataSet.SetFieldAsString("tpRod_rodo_34", tracao.TipoDeRodado);
                    MDFeDataSet.SetFieldAsString("tpCar_rodo_35", tracao.TipoDeCarroceria);
                    MDFeDataSet.SetFieldAsString("UF_rodo_36", tracao.SiglaDaUF);
                    // Owner data is written only for an outsourced carrier. CPF takes precedence
                    // over CNPJ, and RNTRC is added only when non-blank.
                    if (mdfe.IsTransportadorTerceirizado)
                    {
                        if (tracao.Proprietario.Cpf != null)
                            MDFeDataSet.SetFieldAsString("CPF_rodo_28", tracao.Proprietario.Cpf);
                        else if (tracao.Proprietario.Cnpj != null)
                            MDFeDataSet.SetFieldAsString("CNPJ_rodo_29", tracao.Proprietario.Cnpj);
                        if (!string.IsNullOrWhiteSpace(tracao.Proprietario.Rntrc))
                            MDFeDataSet.SetFieldAsString("RNTRC_rodo_11", tracao.Proprietario.Rntrc);
                        MDFeDataSet.SetFieldAsString("xNome_rodo_30", tracao.Proprietario.Nome);
                        MDFeDataSet.SetFieldAsString("IE_rodo_31", tracao.Proprietario.InscricaoEstadual);
                        MDFeDataSet.SetFieldAsString("UF_rodo_32", tracao.Proprietario.SiglaDaUF);
                        MDFeDataSet.SetFieldAsString("tpProp_33", tracao.Proprietario.TipoDeProprietario);
                    }
                }

                void carregaCondutores()
                {
                    // Each driver becomes one condutor part, written in list order.
                    foreach (Condutor condutor in mdfe.Condutores)
                    {
                        MDFeDataSet.IncludePart("condutor");
                        MDFeDataSet.SetFieldAsString("xNome_rodo_13", condutor.Nome);
                        MDFeDataSet.SetFieldAsString("CPF_rodo_14", condutor.Cpf);
                        MDFeDataSet.SavePart("condutor");
                    }
                }

                void carregaReboques()
                {
                    // Every non-traction vehicle becomes one veicReboque part, in list order.
                    // Unlike the traction vehicle, the trailer's RENAVAM and RNTRC are written
                    // without a blank check.
                    foreach (Veiculo reboque in mdfe.Veiculos.Where(v => !v.IsVeiculoDeTracao))
                    {
                        MDFeDataSet.IncludePart("veicReboque");
                            MDFeDataSet.SetFieldAsString("cInt_rodo_16", reboque.IdVeiculo.ToString());
                            MDFeDataSet.SetFieldAsString("placa_rodo_17", reboque.Placa.Replace("-", ""));
                            MDFeDataSet.SetFieldAsString("RENAVAM_21", reboque.Renavam);
                            MDFeDataSet.SetFieldAsInteger("tara_rodo_18", reboque.Tara);
                            if (reboque.CapacidadeKg != null)
                                MDFeDataSet.SetFieldAsInteger("capKG_rodo_19", reboque.CapacidadeKg.Value);
                            else if (reboque.CapacidadeM3 != null)
                                MDFeDataSet.SetFieldAsInteger("capM3_rodo_20", reboque.CapacidadeM3.Value);
                            MDFeDataSet.SetFieldAsString("UF_rodo_44", reboque.SiglaDaUF);
                            if (mdfe.IsTransportadorTerceirizado)
                            {
                                if (reboque.Proprietario.Cpf != null)
                                    MDFeDataSet.SetFieldAsString("CPF_rodo_37", reboque.Proprietario.Cpf);
                                else if (reboque.Proprietario.Cnpj != null)
                                    MDFeDataSet.SetFieldAsString("CNPJ_rodo_38", reboque.Proprietario.Cnpj);
                                MDFeDataSet.SetFieldAsString("RNTRC_rodo_22", reboque.Proprietario.Rntrc);
                                MDFeDataSet.SetFieldAsString("xNome_rodo_39", reboque.Proprietario.Nome);
                                MDFeDataSet.SetFieldAsString("IE_rodo_40", reboque.Proprietario.InscricaoEstadual);
                                MDFeDataSet.SetFieldAsString("UF_rodo_41", reboque.Proprietario.SiglaDaUF);
                                MDFeDataSet.SetFieldAsString("tpProp_42", reboque.Proprietario.TipoDeProprietario);
                            }
                            MDFeDataSet.SetFieldAsString("tpCar_rodo_43", reboque.TipoDeCarroceria);
                        MDFeDataSet.SavePart("veicReboque");
                    }
                }

                void carregaLacres()
                {
                }

                // Closes the rodo part that inicializa opened. It has to run after every road
                // subgroup.
                void finaliza()
                {
                    MDFeDataSet.SavePart("rodo");
                }
            }

            // Delivery documents are grouped by unloading municipality. NFes win outright: when
            // any NFe exists the CTes are not listed, and CTes are listed only when there are
            // none.
            void carregaMunicipiosDeDescarga()
            {
                if (mdfe.NotasFiscais.Any())
                {
                    // The key is an anonymous object that compares by both code and name, so one
                    // IBGE code that appears with two spellings of the name produces two
                    // infMunDescarga parts. ToLookup keeps the order in which keys first appear.
                    foreach (var documentosPorMunicipio in mdfe.NotasFiscais.ToLookup(n => new { codigo = n.MunicipioDeDescarga.CodigoIbge, nome = n.MunicipioDeDescarga.Nome }))
                    {
                        MDFeDataSet.IncludePart("infMunDescarga");
                            MDFeDataSet.SetFieldAsString("cMunDescarga_46", documentosPorMunicipio.Key.codigo);
                            MDFeDataSet.SetFieldAsString("xMunDescarga_47", documentosPorMunicipio.Key.nome);
                            foreach (var nfe in documentosPorMunicipio)
                            {
                                MDFeDataSet.IncludePart("infNFe");
                                    MDFeDataSet.SetFieldAsString("chNFe_58", nfe.ChaveDeAcesso);
                                    // Transport units sit inside their NFe's infNFe part. Hyphens
                                    // are removed from each identifier.
                                    foreach (var unidade in nfe.UnidadesDeTransporte)
                                    {
                                        MDFeDataSet.IncludePart("infUnidTransp");
                                        MDFeDataSet.SetFieldAsInteger("tpUnidTransp_106", unidade.TipoDeUnidade);
                                        MDFeDataSet.SetFieldAsString("idUnidTransp_107", unidade.IdentificacaoDaUnidade.Replace("-", ""));
                                        MDFeDataSet.SavePart("infUnidTransp");
                                    }
                                MDFeDataSet.SavePart("infNFe");
                            }
                        MDFeDataSet.SavePart("infMunDescarga");
                    }
                }
                else if (mdfe.CTes.Any())
                {
                    // This is the same grouping as for NFes, keyed by each CTe's unloading
                    // municipality. Each CTe contributes only its access key.
                    foreach (var documentosPorMunicipio in mdfe.CTes.ToLookup(c => new { codigo = c.MunicipioDeDescarga.CodigoIbge, nome = c.MunicipioDeDescarga.Nome }))
                    {
                        MDFeDataSet.IncludePart("infMunDescarga");
                            MDFeDataSet.SetFieldAsString("cMunDescarga_46", documentosPorMunicipio.Key.codigo);
                            MDFeDataSet.SetFieldAsString("xMunDescarga_47", documentosPorMunicipio.Key.nome);
                            foreach (var cte in documentosPorMunicipio)
                            {
                                MDFeDataSet.IncludePart("infCTe");
                                    MDFeDataSet.SetFieldAsString("chCTe_49", cte.ChaveDeAcesso);
                                MDFeDataSet.SavePart("infCTe");
                            }
                        MDFeDataSet.SavePart("infMunDescarga");
                    }
                }
            }

            void carregaSeguro()
            {
                MDFeDataSet.IncludePart("seg");
                    MDFeDataSet.SetFieldAsInteger("respSeg_153", mdfe.InfoSeguro.InfoResponsavel.TipoDeResponsavel);
                    // The responsible party's CNPJ takes precedence over its CPF. When both are
                    // null, only the responsible type is written.
                    if (mdfe.InfoSeguro.InfoResponsavel.Cnpj != null)
                        MDFeDataSet.SetFieldAsString("CNPJ_154", mdfe.InfoSeguro.InfoResponsavel.Cnpj);
                    else if (mdfe.InfoSeguro.InfoResponsavel.Cpf != null)
                        MDFeDataSet.SetFieldAsString("CPF_155", mdfe.InfoSeguro.InfoResponsavel.Cpf);
                    MDFeDataSet.SetFieldAsString("xSeg_156", mdfe.InfoSeguro.InfoSeguradora.Nome);
                    MDFeDataSet.SetFieldAsString("CNPJ_157", mdfe.InfoSeguro.InfoSeguradora.Cnpj);
                MDFeDataSet.SetFieldAsString("nApol_158", mdfe.InfoSeguro.NumeroDaApolice);
                // Each endorsement gets its own "naver" part inside "seg".
                foreach(string averbacao in mdfe.InfoSeguro.AverbacoesAsList)
                {
                    MDFeDataSet.IncludePart("naver");
                        MDFeDataSet.SetFieldAsString("nAver_159", averbacao);
                    MDFeDataSet.SavePart("naver");
                }
                MDFeDataSet.SavePart("seg");
            }

            // Values and quantities are summed over both NFes and CTes, even though only one of
            // the two kinds is listed under the unloading municipalities. For example, NFe values
            // 100 and 50.5 with no CTes give "150.50". The quantity is written with four decimals,
            // so 1500.25 becomes "1500.2500".
            void carregaTotalizadores()
            {
                var valorDaCarga = mdfe.NotasFiscais.Sum(n => n.Valor) + mdfe.CTes.Sum(c => c.ValorDaCarga);
                var quantidadeDeCarga = mdfe.NotasFiscais.Sum(n => n.Quantidade) + mdfe.CTes.Sum(c => c.QuantidadeDeCarga);
                // Both counts are always written, so either of them can be 0.
                MDFeDataSet.SetFieldAsInteger("qCTe_69", mdfe.CTes.Count);
                MDFeDataSet.SetFieldAsInteger("qNFe_71", mdfe.NotasFiscais.Count);
                MDFeDataSet.SetFieldAsString("vCarga_73", valorDaCarga.ToString("0.00").Replace(",", "."));
                // The unit code is the fixed "01", whatever units the quantities were entered in.
                MDFeDataSet.SetFieldAsString("cUnid_74", "01");
                MDFeDataSet.SetFieldAsString("qCarga_75", quantidadeDeCarga.ToString("0.0000").Replace(",", "."));
            }

            void carregaAutorizados()
            {
                // The only authorized party is the emitter itself, as CNPJ or CPF according to
                // IsJuridica.
                MDFeDataSet.IncludePart("autXML");
                MDFeDataSet.SetFieldAsString(empresa.IsJuridica ? "CNPJ_145" : "CPF_146", empresa.CnpjCpf.DesformataCnpjCpf());
                MDFeDataSet.SavePart("autXML");
            }

            void carregaProdutoPredominante()
            {
                // The "00" format pads the cargo type to two digits, so 5 becomes "05".
                MDFeDataSet.SetFieldAsString("tpCarga_200", $"{mdfe.InfoProdutoPredominante.TipoDeCarga:00}");
                MDFeDataSet.SetFieldAsString("xProd_201", mdfe.InfoProdutoPredominante.Descricao);
                // GTIN and NCM are written only when they are non-null. Both CEPs are always
                // written.
                if (mdfe.InfoProdutoPredominante.Gtin != null)
                    MDFeDataSet.SetFieldAsString("cEAN_202", mdfe.InfoProdutoPredominante.Gtin);
                if (mdfe.InfoProdutoPredominante.Ncm != null)
                    MDFeDataSet.SetFieldAsString("NCM_203", mdfe.InfoProdutoPredominante.Ncm);
                MDFeDataSet.SetFieldAsString("CEP_204", mdfe.InfoProdutoPredominante.CepCarregamento);
                MDFeDataSet.SetFieldAsString("CEP_207", mdfe.InfoProdutoPredominante.CepDescarregamento);
            }

            void carregaInformacoesAdicionais()
            {
                if (!String.IsNullOrWhiteSpace(mdfe.InfoAdicionaisFisco))
                    MDFeDataSet.SetFieldAsString("infAdFisco_79", mdfe.InfoAdicionaisFisco);
                if (!String.IsNullOrWhiteSpace(mdfe.InfoComplementaresContribuinte))
                    MDFeDataSet.SetFieldAsString("infCpl_80", mdfe.InfoComplementaresContribuinte);
            }

            // These fixed contact values are written into every manifest.
            void carregaResponsavelTecnico()
            {
                    MDFeDataSet.SetFieldAsString("CNPJ_179", "00000000000000");
                    MDFeDataSet.SetFieldAsString("xContato_180", "FULANO");
                    MDFeDataSet.SetFieldAsString("email_181", "contato@softwarehouse.example");
                    MDFeDataSet.SetFieldAsString("fone_182", "000000000000");
            }

            // Follows the same "Produção" rule as InicializaComponente, but reads the DTO. This is
            // the value that ends up in tpAmb_6.
            int ambiente()
			{
                return mdfe.Ambiente == "Produção" ? 1 : 2;
			}
        }

        /// <summary>
        /// CarregaMDFe must already have saved a record. LoteMdfe renders the dataset as batch XML,
        /// AssinarMDFe signs it with the configured certificate, and the synchronous send returns
        /// the response text that is then deserialized.
        /// </summary>
        public TRetMDFe TransmiteMDFe()
        {
            string loteMDFe = MDFeDataSet.LoteMdfe();
            string loteAssinado = MDFe.AssinarMDFe(loteMDFe);
            return RetMDFeDeserializer.Deserialize(MDFe.EnviarMDFeSincrono(loteAssinado));
        }

        /// <summary>
        /// The response text for the given receipt number is deserialized into the typed receipt
        /// result.
        /// </summary>
        public TRetConsReciMDFe ConsultaRecibo(string numeroDoRecibo)
        {
            return RetConsReciMDFeDeserializer.Deserialize(MDFe.ConsultarReciboMDFe(numeroDoRecibo));
        }

        /// <summary>
        /// Reads the file the component left in DiretorioXmlDestinatario, named from the access key
        /// plus "-mdfe.xml". This throws if no such file exists.
        /// </summary>
        public string RecuperaArquivoXmlTransmitido(string chaveDeAcesso)
        {
            return File.ReadAllText(MDFe.DiretorioXmlDestinatario + @"\" + chaveDeAcesso + "-mdfe.xml");
        }

        /// <summary>
        /// Renders the given XML into a PDF in the temp folder and returns that path. When a logo
        /// is supplied it is first written to a PNG file, whose path the component reads.
        /// </summary>
        public string GeraArquivoPdf(string arquivoXml, byte[] logotipo)
        {
            string salvaLogotipo()
            {
                // With no logo bytes, LogotipoEmitente is set to null for this export.
                if (logotipo == null) return null;
                using (var bytes = new MemoryStream(logotipo))
                using (Image logo = Image.FromStream(bytes))
                {
                    string tempFolder = Path.GetTempPath();
                    string filename = Path.GetRandomFileName().RemoveRight(4) + ".png";
                    string path = tempFolder.Right(2) == @"\" ? $"{tempFolder}{filename}" : $@"{tempFolder}\{filename}";
                    // The logo is always saved as PNG, whatever format the bytes were in.
                    logo.Save(path, ImageFormat.Png);
                    return path;
                }
            }

            // The file name comes from the current date and time, so two exports within the same
            // time step could produce the same name.
            string pdfFile = Path.GetTempPath() + @"\" + FileNameFacilities.FileNameFromCurrentDateTime() + ".pdf";
            // The logo path has to be set before ExportarMDFe, because the component reads it
            // during the export.
            MDFe.LogotipoEmitente = salvaLogotipo();
            MDFe.ExportarMDFe(arquivoXml, null, FormatoExportacaoMDFe.fePDF, pdfFile);
            return pdfFile;
        }

        /// <summary>
        /// The event time is local and has no offset, since UtcOffset is passed as a separate
        /// argument. The literal "1" is passed through unchanged.
        /// </summary>
        public TRetEvento CancelaMDFe(string chaveDeAcesso, string numeroDoProtocolo, string justificativa)
        {
            string dataHora = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
            return RetEventoDeserializer.Deserialize(MDFe.CancelarMDFe(chaveDeAcesso, numeroDoProtocolo, justificativa, dataHora, "1", UtcOffset));
        }

        /// <summary>
        /// Two values are passed, the full event timestamp and today's date for the closing, along
        /// with the UF and municipality codes where the trip ends.
        /// </summary>
        public TRetEvento EncerraMDFe(string chaveDeAcesso, string numeroDoProtocolo, string codigoUF, string codigoMunicipio)
        {
            string dataHora = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
            string data = DateTime.Today.ToString("yyyy-MM-dd");
            return RetEventoDeserializer.Deserialize(MDFe.EncerrarMDFe(chaveDeAcesso, numeroDoProtocolo, dataHora, "1", data, codigoUF, codigoMunicipio, UtcOffset));
        }

        /// <summary>
        /// The raw response text is returned here, without deserializing it.
        /// </summary>
        public string AdicionaCondutor(string chaveDeAcesso, string numeroDoProtocolo, string nomeDoCondutor, string cpfDoCondutor)
        {
            string dataHora = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
            return MDFe.IncluirCondutorMDFe(chaveDeAcesso, numeroDoProtocolo, dataHora, "1", nomeDoCondutor, cpfDoCondutor, UtcOffset);
        }

        /// <summary>
        /// Keeps the support files up to date in three stages. The whole archive is unpacked on
        /// first run or re-extracted when the servers file predates a fixed cutoff. After that,
        /// Esquemas and Templates are each refreshed from the archive when they are older than it.
        /// </summary>
        void verificaArquivos()
        {
            // MDFe.zip is expected next to the executable, and a separator is added only when
            // BaseDirectory lacks one.
            string sourcePath = (AppDomain.CurrentDomain.BaseDirectory.EndsWith(@"\") ? AppDomain.CurrentDomain.BaseDirectory : AppDomain.CurrentDomain.BaseDirectory + @"\") + "MDFe.zip";
            if (!Directory.Exists(Context.CaminhoArquivosMDFe))
            {
                // This runs on first use only. The target folder does not exist yet, so none of
                // the extracted files can already be present.
                ZipFile.ExtractToDirectory(sourcePath, Context.CaminhoArquivosMDFe);
            }

            // When the servers file is missing, GetLastWriteTime returns a very early default
            // time, so this branch also runs. Entries are written to AppDataFolder plus their
            // archive path, and existing files are overwritten.
            if (File.GetLastWriteTime(Context.CaminhoArquivosMDFe + @"\mdfeServidoresProd.ini") < new DateTime(2021, 12, 6))
            {
                using (ZipArchive zipFile = ZipFile.OpenRead(sourcePath))
                {
                    foreach (var file in zipFile.Entries)
                    {
                        //compare if its a file
                        if (!string.IsNullOrEmpty(file.Name))
                        {
                            // The folder and the archive path are joined with no separator, so
                            // AppDataFolder has to end in one. GetDirectoryName converts the
                            // archive's forward slashes to backslashes.
                            string TargetPath = Context.AppDataFolder + Path.GetDirectoryName(file.FullName);

                            if (!Directory.Exists(TargetPath))
                            {
                                Directory.CreateDirectory(TargetPath);
                            }
                            file.ExtractToFile(Context.AppDataFolder + file.FullName, true);
                        }
                    }
                }
            }

            string esquemasPath = Context.CaminhoArquivosMDFe + @"\Esquemas";
            // The folder is refreshed when it is missing or its time is older than the archive's.
            // Only entries whose archive path contains "/Esquemas" are extracted.
            if (!Directory.Exists(esquemasPath) || (Directory.GetLastWriteTime(esquemasPath) < Directory.GetLastWriteTime(sourcePath)))
            {
                using (ZipArchive zipFile = ZipFile.OpenRead(sourcePath))
                {
                    foreach (var file in zipFile.Entries)
                    {
                        //compare if its a file
                        if (!string.IsNullOrEmpty(file.Name) && file.FullName.Contains("/Esquemas"))
                        {
                            string TargetPath = Context.AppDataFolder + Path.GetDirectoryName(file.FullName);

                            if (!Directory.Exists(TargetPath))
                            {
                                Directory.CreateDirectory(TargetPath);
                            }
                            file.ExtractToFile(Context.AppDataFolder + file.FullName, true);
                        }
                    }
                }
                // Stamping the folder with the current time after extraction means the next run
                // compares against this refresh, so it stays skipped until a newer zip replaces
                // the archive.
                Directory.SetLastWriteTime(esquemasPath, DateTime.Now); // passa a contar a partir de atualizar
            }

            string templatesPath = Context.CaminhoArquivosMDFe + @"\Templates";
            // Same rule as Esquemas, applied to the entries under "/Templates".
            if (!Directory.Exists(templatesPath) || (Directory.GetLastWriteTime(templatesPath) < Directory.GetLastWriteTime(sourcePath)))
            {

                using (ZipArchive zipFile = ZipFile.OpenRead(sourcePath))
                {
                    foreach (var file in zipFile.Entries)
                    {
                        //compare if its a file
                        if (!string.IsNullOrEmpty(file.Name) && file.FullName.Contains("/Templates"))
                        {
                            string TargetPath = Context.AppDataFolder + Path.GetDirectoryName(file.FullName);

                            if (!Directory.Exists(TargetPath))
                            {
                                Directory.CreateDirectory(TargetPath);
                            }
                            file.ExtractToFile(Context.AppDataFolder + file.FullName, true);
                        }
                    }
                }
                // As with Esquemas, this stamp stops the templates from being extracted again
                // until the archive changes.
                Directory.SetLastWriteTime(templatesPath, DateTime.Now); // passa a contar a partir de atualizar
            }
        }
    }
}
