namespace DataTransfer.DTO
{
    public class InscricaoEstadualDTO
    {
        /// <summary>
        /// "Produção" selects production; any other text selects homologation.
        /// </summary>
        public string AmbienteMDFe { get; set; }
        public string Numero { get; set; }
        public EnderecoDTO Endereco { get; set; }
    }
}
