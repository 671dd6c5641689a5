// Stand-in for the host program's library Funcoes: the per-provider settings and the RPS complements.
using System.Configuration;
using System.Xml;
using nfsetipos;
namespace Funcoes
{
    public static class FunGenericas
    {
        public static string BuscaComplementosConfigurador(string cnpj, string nome)
        {
            return ConfigurationManager.AppSettings[cnpj + "." + nome] ?? "";
        }

        public static string BuscaCampoComplementoRps(BeltaroEnviarLoteRpsEnvio envio, string campo, string numero, string serie, sbyte tipo)
        {
            if (envio.ComplementoRps == null)
                return "";
            foreach (ComplementoRps complemento in envio.ComplementoRps)
            {
                tcIdentificacaoRps identificacao = complemento.IdentificacaoRps;
                if (identificacao.Numero == numero && identificacao.Serie == serie && identificacao.Tipo == tipo && complemento.Campos != null)
                {
                    foreach (XmlElement elemento in complemento.Campos)
                    {
                        if (elemento.LocalName == campo)
                            return elemento.InnerText;
                    }
                }
            }
            return "";
        }
    }
}
