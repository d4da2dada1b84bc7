/*
 * Holds integer codes for the issuing process; the two values, zero and three, aren't consecutive.
 */
namespace RalvaVel

{
    public class MDFeProcessoDeEmissao
    {
        public const int AplicativoDoContribuinte = 0;
        public const int AplicativoDoFisco = 3;
    }
}
