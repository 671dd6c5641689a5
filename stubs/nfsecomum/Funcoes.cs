// Stand-in for the host program's library Funcoes: the per-provider settings and the RPS complements.
using System;
using System.Configuration;
using System.Xml;
using nfsetipos;
namespace Funcoes
{
    public static class FunGenericas
    {
        // Le o .config do programa em execucao pelo arquivo do AppDomain: no Mono, o cliente SOAP troca o
        // sistema de configuracao e ConfigurationManager.AppSettings deixa de ver o .config de um host de testes.
        public static string BuscaComplementosConfigurador(string cnpj, string nome)
        {
            ExeConfigurationFileMap arquivo = new ExeConfigurationFileMap();
            arquivo.ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            KeyValueConfigurationElement valor = ConfigurationManager.OpenMappedExeConfiguration(arquivo, ConfigurationUserLevel.None).AppSettings.Settings[cnpj + "." + nome];
            return valor == null ? "" : valor.Value;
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
