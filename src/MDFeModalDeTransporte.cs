/*
 * Holds integer codes for four transport modes, numbered one to four, as plain constants.
 */
namespace RalvaVel

{
    public class MDFeModalDeTransporte
    {
        public const int Rodoviario = 1;

        public const int Aereo = 2;

        public const int Aquaviario = 3;

        public const int Ferroviario = 4;
    }
}
