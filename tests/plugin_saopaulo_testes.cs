using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using plugins;
using servidor_saopaulo;
using Xunit;
namespace testes
{
    public class plugin_saopaulo_testes : IDisposable
    {
        private const string CNPJ = "11222333000181";
        private const int SAOPAULO = 3550308;
        private const int CAMPINAS = 3509502;
        private readonly ServidorSaoPaulo servidor = new ServidorSaoPaulo();
        private readonly IPluginSolucao plugin = new plugin_saopaulo();
        /// <summary>
        /// The same key signs the SOAP messages' XML signature and the per-RPS and cancellation
        /// signatures that AssinaturasDoRpsEDoCancelamento verifies with its public key.
        /// </summary>
        private readonly X509Certificate2 certificado = new X509Certificate2("certificado_teste.pfx", "1234");
        private readonly string url;

        public plugin_saopaulo_testes()
        {
            // Binding to port 0 makes the OS choose a free port; the port number is read and then
            // released so HttpListener can take it.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            servidor.Inicia("http://localhost:" + porta + "/ws/");
            url = "http://localhost:" + porta + "/ws/lotenfe.asmx";
            // Deleting both folders keeps files from an earlier test from satisfying or breaking
            // the file checks; lotes is then recreated empty.
            foreach (string pasta in new[] { "lotes", "xml_gravados" })
            {
                if (Directory.Exists(pasta))
                    Directory.Delete(pasta, true);
            }
            Directory.CreateDirectory("lotes");
        }

        public void Dispose()
        {
            // Closing the listener makes the server thread's GetContext throw, which ends its
            // loop.
            servidor.Para();
        }

        /// <summary>
        /// On a fresh server the first accepted lot is number 1, and the plug-in reports that city
        /// lot number as the ABRASF Protocolo.
        /// </summary>
        [Fact]
        public void EnviaLoteRespondeProtocoloDaCidade()
        {
            string resposta = Envia(NovoEnvio("1"));
            Assert.Equal("1", Le(resposta, "Protocolo"));
            Assert.Equal("1", Le(resposta, "NumeroLote"));
        }

        [Fact]
        public void ConsultaLoteTrazANota()
        {
            string protocolo = Le(Envia(NovoEnvio("1")), "Protocolo");
            string resposta = ConsultaLote(protocolo);
            // In ABRASF, Situacao 4 means processed with success; the note is NFS-e number 1.
            Assert.Equal("4", Le(resposta, "Situacao"));
            Assert.Equal("1", Le(resposta, "Numero"));
            Assert.NotEmpty(Le(resposta, "CodigoVerificacao"));
            // The server computes the verification code once, when the note is created, so the lot
            // query and the RPS query must show the same value.
            Assert.Equal(Le(ConsultaRps("1"), "CodigoVerificacao"), Le(resposta, "CodigoVerificacao"));
            // A second RPS number is needed because the server refuses an RPS key it has already
            // converted (error 1004). The ampersand and angle brackets check that text survives
            // escaping in the plug-in's message, in RetornoXML and on the way back.
            BeltaroEnviarLoteRpsEnvio segundo = NovoEnvio("2");
            tcInfDeclaracaoPrestacaoServico declaracao = segundo.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            declaracao.Servico.IssRetido = 1;
            declaracao.Tomador.RazaoSocial = "Silva & Filhos Ltda";
            declaracao.Servico.Discriminacao = "Suporte <remoto>";
            resposta = ConsultaLote(Le(Envia(segundo), "Protocolo"));
            Assert.Equal("1", Le(resposta, "IssRetido"));
            Assert.Equal("Silva & Filhos Ltda", Le(resposta, "RazaoSocial"));
            Assert.Equal("Suporte <remoto>", Le(resposta, "Discriminacao"));
        }

        [Fact]
        public void ConsultaNfsePeloRpsTrazOTomador()
        {
            Envia(NovoEnvio("1"));
            string resposta = ConsultaRps("1");
            Assert.Equal("1", Le(resposta, "Numero"));
            Assert.Contains("<IdentificacaoTomador><CpfCnpj><Cnpj>11444777000161</Cnpj></CpfCnpj></IdentificacaoTomador><RazaoSocial>Cliente Exemplo Ltda</RazaoSocial>", resposta);
            Assert.Contains("<Bairro>Bela Vista</Bairro>", resposta);
            Assert.Contains("<Email>contato@cliente.com.br</Email>", resposta);
            // The sample RPS does not withhold ISS, which ABRASF writes as 2; setting 1 must come
            // back as 1 after the round trip through the city's format.
            Assert.Equal("2", Le(resposta, "IssRetido"));
            BeltaroEnviarLoteRpsEnvio retido = NovoEnvio("2");
            retido.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.IssRetido = 1;
            Envia(retido);
            Assert.Equal("1", Le(ConsultaRps("2"), "IssRetido"));
        }

        [Fact]
        public void ConsultaNfsePeloNumero()
        {
            Envia(NovoEnvio("1"));
            string resposta = Consulta("1");
            Assert.Equal("1", Le(resposta, "Numero"));
            // Passing IdentificacaoRps as the parent reads the RPS number instead of the NFS-e
            // number. Both are 1 here, yet they are checked separately.
            Assert.Equal("1", Le(resposta, "Numero", "IdentificacaoRps"));
            Assert.Contains("<RazaoSocial>Cliente Exemplo Ltda</RazaoSocial>", resposta);
        }

        [Fact]
        public void CancelaNfseConfirma()
        {
            Envia(NovoEnvio("1"));
            string resposta = Cancela("1");
            Assert.Contains("<Confirmacao>", resposta);
            Assert.Equal("1", Le(resposta, "Numero"));
        }

        /// <summary>
        /// The second send repeats RPS 1, so the city refuses it with 1004 and uses no lot number.
        /// The plug-in answers with protocol A.1. The server has no lot A.1 (it would answer 1107),
        /// so situation 3 and code 1004 must come from what the plug-in kept of the refusal. A.2
        /// was never issued and gives code 99.
        /// </summary>
        [Fact]
        public void LoteRecusadoFicaGravadoNaPastaLotes()
        {
            Envia(NovoEnvio("1"));
            string resposta = Envia(NovoEnvio("1"));
            Assert.Equal("A.1", Le(resposta, "Protocolo"));
            string consulta = ConsultaLote("A.1");
            Assert.Equal("3", Le(consulta, "Situacao"));
            Assert.Equal("1004", Le(consulta, "Codigo"));
            Assert.Equal("99", Le(ConsultaLote("A.2"), "Codigo"));
        }

        [Fact]
        public void ErrosEAlertasDaCidade()
        {
            // The server answers lot 5 with 1107, which the plug-in turns into situation 3 and its
            // own message text. Unknown RPS or NFS-e numbers give alert 1002, and cancelling an
            // already cancelled note gives 1003; these codes are read under ListaMensagemRetorno.
            string lote = ConsultaLote("5");
            Assert.Equal("3", Le(lote, "Situacao"));
            Assert.Equal("NumeroLote 5, não encontrado na base de dados da prefeitura!", Le(lote, "Mensagem"));
            Assert.Equal("1002", Le(ConsultaRps("9"), "Codigo", "ListaMensagemRetorno"));
            Assert.Equal("1002", Le(Consulta("9"), "Codigo", "ListaMensagemRetorno"));
            Assert.Equal("1002", Le(Cancela("9"), "Codigo", "ListaMensagemRetorno"));
            Envia(NovoEnvio("1"));
            Cancela("1");
            Assert.Equal("1003", Le(Cancela("1"), "Codigo", "ListaMensagemRetorno"));
        }

        [Fact]
        public void TributacaoRps()
        {
            Assert.Equal("M", Tributacao("1", "m", SAOPAULO, 50));
            Assert.Equal("", Tributacao("2", "T", SAOPAULO, 50));
            Assert.Equal("T", Tributacao("3", null, SAOPAULO, 50));
            Assert.Equal("F", Tributacao("4", null, CAMPINAS, 50));
            Assert.Equal("A", Tributacao("5", null, SAOPAULO, 0));
            Assert.Equal("B", Tributacao("6", null, CAMPINAS, 0));
        }

        [Fact]
        public void AssinaturasDoRpsEDoCancelamento()
        {
            // Le finds Assinatura by exact local name in any namespace, so it reads the RPS's own
            // signature and not the XML-DSig Signature element.
            RSACryptoServiceProvider chavePublica = (RSACryptoServiceProvider)certificado.PublicKey.Key;
            Envia(NovoEnvio("1"));
            byte[] assinatura = Convert.FromBase64String(Le(servidor.UltimaMensagem, "Assinatura"));
            // The expected signed string is fixed width and ASCII. It holds the 8-digit municipal
            // registration, the series padded to 5 with spaces, the 12-digit zero-padded RPS
            // number, the 8-digit issue date, the one-letter taxation and two status flags, two
            // 15-digit amounts, a 5-digit service code, and 2 before the taker's 14-digit CNPJ.
            string chave = "12345678" + "A    " + "000000000001" + "20261213" + "T" + "N" + "N" + "000000000100000" + "000000000000000" + "00107" + "2" + "11444777000161";
            Assert.True(chavePublica.VerifyData(Encoding.ASCII.GetBytes(chave), new SHA1CryptoServiceProvider(), assinatura));
            Cancela("1");
            assinatura = Convert.FromBase64String(Le(servidor.UltimaMensagem, "AssinaturaCancelamento"));
            // The cancellation signature covers only the registration and the 12-digit NFS-e
            // number.
            Assert.True(chavePublica.VerifyData(Encoding.ASCII.GetBytes("12345678" + "000000000001"), new SHA1CryptoServiceProvider(), assinatura));
        }

        [Fact]
        public void RetornaNumeroNfseDeUmNumeroLongo()
        {
            // Both the long form and the zero-padded form must reduce to the plain number 42.
            Assert.Equal("42", plugin_saopaulo.retornaNumeroNfse("202600100000042"));
            Assert.Equal("42", plugin_saopaulo.retornaNumeroNfse("00042"));
        }

        [Fact]
        public void GravaXmlSoQuandoConfigurado()
        {
            // After querying RPS 1, the city's note for the CNPJ under test is saved as
            // CNPJ.number.xml.
            Envia(NovoEnvio("1"));
            ConsultaRps("1");
            Assert.Contains("<NumeroNFe>1</NumeroNFe>", File.ReadAllText(Path.Combine("xml_gravados", CNPJ + ".1.xml")));
            BeltaroEnviarLoteRpsEnvio outroPrestador = NovoEnvio("2");
            outroPrestador.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = "99888777000166";
            Envia(outroPrestador);
            // The server matches an RPS by registration, series and number but not by CNPJ, so the
            // query with the usual provider still finds the other provider's note. That provider
            // gets no saved file.
            Assert.Contains("<Cnpj>99888777000166</Cnpj>", ConsultaRps("2"));
            Assert.False(File.Exists(Path.Combine("xml_gravados", "99888777000166.2.xml")));
        }

        /// <summary>
        /// The service municipality and ISS amount are set first; an optional TributacaoRPS
        /// complement is added, and the helper returns the code the plug-in sent to the city.
        /// </summary>
        private string Tributacao(string numeroRps, string complemento, int municipioServico, decimal valorIss)
        {
            BeltaroEnviarLoteRpsEnvio envio = NovoEnvio(numeroRps);
            tcDadosServico servico = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico;
            servico.CodigoMunicipio = municipioServico;
            servico.Valores.ValorIss = valorIss;
            if (complemento != null)
            {
                XmlElement campo = new XmlDocument().CreateElement("TributacaoRPS");
                campo.InnerText = complemento;
                envio.ComplementoRps[0].Campos = new[] { campo };
            }
            Envia(envio);
            return Le(servidor.UltimaMensagem, "TributacaoRPS");
        }

        // O pedido de envio de exemplo/, com outro numero de RPS.
        private static BeltaroEnviarLoteRpsEnvio NovoEnvio(string numeroRps)
        {
            BeltaroEnviarLoteRpsEnvio envio;
            using (StreamReader leitor = new StreamReader("envio_lote.xml"))
                envio = (BeltaroEnviarLoteRpsEnvio)new XmlSerializer(typeof(BeltaroEnviarLoteRpsEnvio), "http://www.abrasf.org.br/nfse.xsd").Deserialize(leitor);
            // Both numbers are changed, since the complement is found by the RPS's number, series
            // and type and would be missed otherwise.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = numeroRps;
            envio.ComplementoRps[0].IdentificacaoRps.Numero = numeroRps;
            return envio;
        }

        private static tcIdentificacaoPrestador Prestador()
        {
            // The registration must equal the one in envio_lote.xml, because the server matches
            // notes by registration.
            return new tcIdentificacaoPrestador { CpfCnpj = new tcCpfCnpj { Item = CNPJ }, InscricaoMunicipal = "12345678" };
        }

        private string Envia(BeltaroEnviarLoteRpsEnvio envio)
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
            return resposta;
        }

        private string ConsultaLote(string protocolo)
        {
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(new BeltaroConsultarLoteRpsEnvio { ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio { Prestador = Prestador(), Protocolo = protocolo } }, url, certificado, ref resposta);
            return resposta;
        }

        private string ConsultaRps(string numeroRps)
        {
            string resposta = "";
            // Series A is the sample RPS's series, as the signature test's padded A shows.
            tcIdentificacaoRps rps = new tcIdentificacaoRps { Numero = numeroRps, Serie = "A", Tipo = 1 };
            plugin.BeltaroConsultarNfseRps(new BeltaroConsultarNfseRpsEnvio { ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio { Prestador = Prestador(), IdentificacaoRps = rps } }, url, certificado, ref resposta);
            return resposta;
        }

        private string Consulta(string numeroNfse)
        {
            string resposta = "";
            ConsultarNfseFaixaEnvioFaixa faixa = new ConsultarNfseFaixaEnvioFaixa { NumeroNfseInicial = numeroNfse };
            plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio { ConsultarNfseFaixaEnvio = new ConsultarNfseFaixaEnvio { Prestador = Prestador(), Faixa = faixa } }, url, certificado, ref resposta);
            return resposta;
        }

        private string Cancela(string numeroNfse)
        {
            string resposta = "";
            tcIdentificacaoNfse nfse = new tcIdentificacaoNfse { Numero = numeroNfse, CpfCnpj = new tcCpfCnpj { Item = CNPJ }, InscricaoMunicipal = "12345678" };
            plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio { CancelarNfseEnvio = new CancelarNfseEnvio { Pedido = new tcPedidoCancelamento { InfPedidoCancelamento = new tcInfPedidoCancelamento { IdentificacaoNfse = nfse } } } }, url, certificado, ref resposta);
            return resposta;
        }

        // O texto do primeiro elemento tag (dentro do primeiro elemento pai, se dado).
        private static string Le(string xml, string tag, string pai = null)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // The asterisk namespace matches elements in any namespace. A missing parent makes the
            // next line throw NullReferenceException, while a missing tag gives null.
            XmlElement raiz = pai == null ? doc.DocumentElement : (XmlElement)doc.GetElementsByTagName(pai, "*")[0];
            XmlNodeList lista = raiz.GetElementsByTagName(tag, "*");
            return lista.Count > 0 ? lista[0].InnerText : null;
        }
    }
}
