// The start: does the host program's part. Creates the plug-in through IPluginSolucao, reads a request file
// (its root element names the job) and hands it to the plug-in with the address and certificate of App.config.
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
namespace exemplo
{
    class Program
    {
        static void Main(string[] args)
        {
            // The plug-in is created and asked for its version and URLs before the argument check,
            // so a run with no arguments still prints them and then the usage line.
            IPluginSolucao plugin = new plugins.plugin_saopaulo();
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Console.WriteLine("Versao: " + versao + "\r\nProducao: " + producao + "\r\nHomologacao: " + homologacao);
            if (args.Length == 0)
            {
                Console.WriteLine("Uso: exemplo.exe <arquivo de pedido>");
                return;
            }
            string url = ConfigurationManager.AppSettings["UrlWebService"];
            // The address, the certificate file path and its password all come from appSettings; a
            // missing or unreadable certificate file throws here, before the request file is even
            // loaded.
            X509Certificate2 certificado = new X509Certificate2(ConfigurationManager.AppSettings["Certificado"], ConfigurationManager.AppSettings["SenhaCertificado"]);
            // CreateDirectory leaves an existing folder untouched, so it runs safely on every
            // start before any plug-in call.
            Directory.CreateDirectory("lotes");
            XmlDocument pedido = new XmlDocument();
            pedido.Load(args[0]);
            string resposta = "";
            // Only the root's local name picks the job, so its namespace is not checked here.
            // BeltaroEnviarLoteRpsSincrono has no case, and any other name prints the
            // unknown-request text without calling the plug-in.
            switch (pedido.DocumentElement.LocalName)
            {
                case "BeltaroEnviarLoteRpsEnvio":
                    plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(pedido), url, certificado, ref resposta);
                    break;
                case "BeltaroConsultarLoteRpsEnvio":
                    plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(pedido), url, certificado, ref resposta);
                    break;
                case "BeltaroConsultarNfseRpsEnvio":
                    plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(pedido), url, certificado, ref resposta);
                    break;
                case "BeltaroConsultarNfseEnvio":
                    plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(pedido), url, certificado, ref resposta);
                    break;
                case "BeltaroCancelarNfseEnvio":
                    plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(pedido), url, certificado, ref resposta);
                    break;
                default:
                    resposta = "Pedido desconhecido: " + pedido.DocumentElement.LocalName;
                    break;
            }
            Console.WriteLine(resposta);
        }

        /// <summary>
        /// XmlSerializer takes the type name as the root element name and the ABRASF namespace as
        /// its default. A root such as BeltaroCancelarNfseEnvio in that namespace fills
        /// BeltaroCancelarNfseEnvio; any other name or namespace makes Deserialize throw
        /// InvalidOperationException.
        /// </summary>
        static T Le<T>(XmlDocument pedido)
        {
            return (T)new XmlSerializer(typeof(T), "http://www.abrasf.org.br/nfse.xsd").Deserialize(new XmlNodeReader(pedido));
        }
    }
}
