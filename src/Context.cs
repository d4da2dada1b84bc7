using System;

namespace Presentation.Infra.Context
{
    public static class Context
    {
        /// <summary>
        /// The program's own folder under the user's application data, ending in a backslash,
        /// since the names of the zip's entries are appended to it.
        /// </summary>
        public static string AppDataFolder => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\RalvaVel\";

        /// <summary>
        /// The folder MDFe.zip unpacks to: its top folder is "MDFe".
        /// </summary>
        public static string CaminhoArquivosMDFe => AppDataFolder + "MDFe";
    }
}
