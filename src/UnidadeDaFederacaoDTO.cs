/*
 * A state held only by its abbreviation, such as "SP" or "RJ".
 */
namespace DataTransfer.DTO
{
    public class UnidadeDaFederacaoDTO
    {
        public string Sigla { get; set; }
    }
}
