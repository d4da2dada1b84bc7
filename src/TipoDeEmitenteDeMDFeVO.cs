namespace Constants.VO
{
    public class TipoDeEmitenteDeMDFeVO
    {
        /// <summary>
        /// tpEmit 1: the issuer provides the transport service.
        /// </summary>
        public static readonly TipoDeEmitenteDeMDFeVO PrestadorDeServico = new TipoDeEmitenteDeMDFeVO(1);

        public int Codigo { get; }

        TipoDeEmitenteDeMDFeVO(int codigo)
        {
            Codigo = codigo;
        }
    }
}
