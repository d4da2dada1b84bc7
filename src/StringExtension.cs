using System.Text.RegularExpressions;

namespace Infra.TypeExtension
{
    public static class StringExtension
    {
        /// <summary>
        /// "12.345.678/0001-95" becomes "12345678000195".
        /// </summary>
        public static string DesformataCnpjCpf(this string cnpjCpf) => cnpjCpf.RemoveNonNumericChars();

        public static string RemoveNonNumericChars(this string valor) => Regex.Replace(valor, "[^0-9]", "");

        /// <summary>
        /// Drops the last n characters.
        /// </summary>
        public static string RemoveRight(this string valor, int n) => valor.Substring(0, valor.Length - n);

        /// <summary>
        /// The last n characters.
        /// </summary>
        public static string Right(this string valor, int n) => valor.Substring(valor.Length - n);
    }
}
