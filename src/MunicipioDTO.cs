/*
 * A municipality by IBGE code and name, with its state.
 */
namespace DataTransfer.DTO
{
    public class MunicipioDTO
    {
        public string CodigoIbge { get; set; }
        public string Nome { get; set; }
        public UnidadeDaFederacaoDTO UnidadeDaFederacao { get; set; }
    }
}
