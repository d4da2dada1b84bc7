/*
 * Holds two integer codes for the emission type: normal is one, contingency is two.
 */
namespace RalvaVel

{
    public class MDFeTipoDeEmissao
    {
        public const int Normal = 1;
        public const int Contingencia = 2;
    }
}
