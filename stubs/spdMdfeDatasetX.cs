// Stand-in for the dataset of the Windows-only MDF-e COM component (spdMdfeDatasetX), which this
// machine cannot have: it builds the manifest's XML from the mapping file, with only the members
// that MDFeConector calls. On Windows the real interop assembly takes its place.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace spdMdfeDatasetX
{
    public class spdMdfeDatasetX
    {
        static readonly XNamespace ns = "http://www.portalfiscal.inf.br/mdfe";

        public string Versao { get; set; }
        public string ConfigSection { get; set; }
        public string MappingFileName { get; set; }
        public string IdLote { get; set; }

        Dictionary<string, string> tags;
        readonly Stack<XElement> partes = new Stack<XElement>();
        List<XElement> lote = new List<XElement>();

        /// <summary>
        /// Reads the "field=tag" lines of the section [ConfigSection] of the mapping file.
        /// </summary>
        public void CreateDatasets()
        {
            tags = File.ReadAllLines(MappingFileName)
                .SkipWhile(l => l.Trim() != "[" + ConfigSection + "]").Skip(1)
                .TakeWhile(l => !l.StartsWith("["))
                .Where(l => l.Contains("="))
                .Select(l => l.Split('='))
                .ToDictionary(c => c[0].Trim(), c => c[1].Trim());
        }

        /// <summary>
        /// Starts a manifest, dropping one that was left unsaved.
        /// </summary>
        public void Include()
        {
            partes.Clear();
            partes.Push(new XElement(ns + "infMDFe", new XAttribute("versao", Versao)));
        }

        public void IncludePart(string nome)
        {
            var parte = new XElement(ns + nome);
            partes.Peek().Add(parte);
            partes.Push(parte);
        }

        public void SavePart(string nome)
        {
            if (partes.Count < 2 || partes.Peek().Name.LocalName != nome)
                throw new InvalidOperationException($"SavePart(\"{nome}\"): the innermost open part is \"{partes.Peek().Name.LocalName}\".");
            partes.Pop();
        }

        public void SetFieldAsString(string campo, string valor)
        {
            if (!tags.TryGetValue(campo, out string tag))
                throw new ArgumentException($"The mapping has no field \"{campo}\".", nameof(campo));
            if (tag.StartsWith("@"))
                partes.Peek().SetAttributeValue(tag.Substring(1), valor);
            else
                partes.Peek().Add(new XElement(ns + tag, valor));
        }

        public void SetFieldAsInteger(string campo, int valor) => SetFieldAsString(campo, valor.ToString());

        /// <summary>
        /// Closes the manifest: adds the check digit and the Id made of the access key, and keeps
        /// it for the lot.
        /// </summary>
        public void Save()
        {
            if (partes.Count != 1)
                throw new InvalidOperationException($"Save(): the part \"{partes.Peek().Name.LocalName}\" is still open.");
            XElement infMDFe = partes.Pop();
            string campo(string nome) => (string)infMDFe.Element(ns + nome);
            string dhEmi = campo("dhEmi");
            string emitente = (string)infMDFe.Elements().First(e => e.Name.LocalName == "CNPJ" || e.Name.LocalName == "CPF");
            string chave = campo("cUF") + dhEmi.Substring(2, 2) + dhEmi.Substring(5, 2) + emitente.PadLeft(14, '0')
                + campo("mod").PadLeft(2, '0') + campo("serie").PadLeft(3, '0') + campo("nMDF").PadLeft(9, '0')
                + campo("tpEmis") + campo("cMDF").PadLeft(8, '0');
            int soma = chave.Reverse().Select((c, i) => (c - '0') * (2 + i % 8)).Sum();
            int dv = soma % 11 < 2 ? 0 : 11 - soma % 11;
            infMDFe.Element(ns + "cMDF").AddAfterSelf(new XElement(ns + "cDV", dv));
            infMDFe.SetAttributeValue("Id", "MDFe" + chave + dv);
            lote.Add(new XElement(ns + "MDFe", infMDFe));
        }

        /// <summary>
        /// The lot of the manifests saved since the last call; a new lot starts empty.
        /// </summary>
        public string LoteMdfe()
        {
            var enviMDFe = new XElement(ns + "enviMDFe", new XAttribute("versao", Versao), new XElement(ns + "idLote", IdLote), lote);
            lote = new List<XElement>();
            return enviMDFe.ToString(SaveOptions.DisableFormatting);
        }
    }
}
