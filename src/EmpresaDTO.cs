/*
 * Issuer data that Program passes, with the state registration, to both InicializaComponente and
 * CarregaMDFe.
 */
namespace DataTransfer.DTO
{
    public class EmpresaDTO
    {
        public string CnpjCpf { get; set; }
        public bool IsJuridica { get; set; }
        public string RazaoSocial { get; set; }
        public string Nome { get; set; }
        public string Telefone { get; set; }
        public string Email { get; set; }
        public string NomeCertificadoNFe { get; set; }
    }
}
