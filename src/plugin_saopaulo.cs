/*
 * Turns generic NFS-e request objects into the municipal LoteNFe web service's XML requests and
 * turns its replies back into ABRASF-namespace response strings. Each public Beltaro method
 * follows the same path: build the request XML by string concatenation, sign the document when a
 * certificate is given, configure the web-service proxy, call it, then parse the reply by looking
 * for the Sucesso flag and the Erro or Alerta elements. Successful replies are copied into a Nota
 * and rendered by one of the response builders; failures become a ListaMensagemRetorno. The send
 * and lot-query methods share files in a relative "lotes" folder: a rejected send is stored there
 * and later read back by the lot query.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using nfsetipos;
using nfsecomum;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Funcoes;
using System.Security.Cryptography;
using System.Security;
namespace plugins
{
    /// <summary>
    /// Plugin implementing IPluginSolucao for one municipality. It keeps no instance state, so each
    /// call depends only on its arguments, the configurator lookups and the files it reads or
    /// writes.
    /// </summary>
    public class plugin_saopaulo : IPluginSolucao
    {
        /// <summary>
        /// Flat holder for one note's data, every field a string. PopulaDadosNFSe fills it from a
        /// service reply and PopulaDadosCancelamentoNFSe fills it from a cancel request; the
        /// response builders only read it.
        /// </summary>
        class Nota
        {
            /// <summary>
            /// Starts as "0" rather than empty, so a Nota whose fields were never filled still
            /// renders a numeric registration.
            /// </summary>
            public string InscricaoPrestador = "0"; //InscricaoMunicipal
            public string NumeroNFe = "";
            public string CodigoVerificacao = "";
            public string DataEmissaoNFe = "";
            public string NumeroLote = "";
            public string SerieRPS = "";
            public string NumeroRPS = "";
            public string TipoRPS = "";
            public string DataEmissaoRPS = "";
            public string CNPJ_Prestador = "";
            public string RazaoSocialPrestador = "";
            public string TipoLogradouroPrest = "";
            public string Logradouro = "";
            public string NumeroEndereco = "";
            public string Bairro = "";
            public string Cidade = "";
            public string UF = "";
            public string CEP = "";
            public string EmailPrestador = "";
            public string StatusNFe = "";
            public string TributacaoNFe = "";
            public string OpcaoSimples = "";
            public string NumeroGuia = "";
            public string DataQuitacaoGuia = "";
            public string ValorServicos = "";
            public string CodigoServico = "";
            public string AliquotaServicos = "";
            public string ValorISS = "";
            public string ValorCredito = "";
            public string ISSRetido = "";
            public string CPFCNPJTomador = "";
            public string RazaoSocialTomador = "";
            public string TipoLogradouro_Tom = "";
            public string LogradouroTom = "";
            public string NumeroEnderecoTom = "";
            public string ComplementoEnderecoTom = "";
            public string BairroTom = "";
            public string CidadeTom = "";
            public string UF_Tom = "";
            public string CEP_Tom = "";
            public string EmailTomador = "";
            public string Discriminacao = "";
            /// <summary>
            /// Stays "0" unless PopulaDadosCancelamentoNFSe runs, because PopulaDadosNFSe never
            /// assigns it. As a result, ConsultarLoteRpsResposta emits 0 in every CodigoMunicipio
            /// element it writes.
            /// </summary>
            public string codigoMunicipio = "0";

        }
        /// <summary>
        /// Value reported to the host through Versao.
        /// </summary>
        private const string VERSAONOVA = "12";
        /// <summary>
        /// Label added to every entry-point log line so a log can be matched to this build of the
        /// plugin.
        /// </summary>
        private const string VERSAO = "v12 17/08/2023";
        private const string NAMESPACE = "http://www.prefeitura.sp.gov.br/nfe";
        private const string CABECALHO = "<cabecalho versao=\"\"><versaoDados></versaoDados></cabecalho>";
        /// <summary>
        /// Reports the plugin version to the caller through the ref parameter.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }
        
        /// <summary>
        /// Gives the host the service endpoints. Only the production URL is filled.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
           producao = "https://nfe.prefeitura.sp.gov.br/ws/lotenfe.asmx";
            // No homologation endpoint is supplied, so a caller that picks this value gets an
            // empty URL.
            homologacao = "";
        }

        /// <summary>
        /// Sends one RPS to the service and fills resposta with an EnviarLoteRpsResposta. On
        /// success, the lot number from the reply is used as the protocol. On rejection, the
        /// protocol is built as "serie.numero" and the error details are saved to a file that
        /// BeltaroConsultarLoteRps reads later. If the reply has no Sucesso element with content,
        /// resposta is left as the caller passed it.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_saopaulo BeltaroEnviarLoteRps " + VERSAO);
            // Builds the unsigned request. The same certificate is used inside to compute the
            // per-RPS Assinatura element, which is separate from the XML signature applied below.
            string xml = ConverteEnviarLoteRpsEnvio(envio, certificado);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // Signing is skipped when no certificate is passed, and the unsigned XML is sent as
            // is.
            if (certificado != null)
            {
                Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                AssinadorXml.AssinaXML(certificado, null, null, null, ref doc);
                xml = doc.OuterXml;
                Log.WriteLine("ENVIO assinado\r\n" + xml);
            }
            doc.LoadXml(xml);
            // Proxy for the municipal service. It is created per call and pointed at the URL the
            // caller chose.
            proxy_saopaulo.LoteNFe ws = new proxy_saopaulo.LoteNFe();
            ws.Url = url;
            // Both ServicePointManager settings are process-wide, so they also affect every other
            // HTTP connection the process opens after this point.
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // The client certificate is attached only for https URLs, and the TLS handshake is
            // what authenticates the caller.
            if (url.StartsWith("https"))
            {
                ws.ClientCertificates.Add(certificado);
            }
            // Per-CNPJ setting read from the configurator. An empty, non-numeric or non-positive
            // value leaves the proxy's default timeout in place, because TryParse yields 0 and the
            // if below is skipped.
            string timeoutParam = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "Timeout").Trim();
            int timeout = 0;
            int.TryParse(timeoutParam, out timeout);
            if (timeout > 0)
            {
                Log.WriteLine("Timeout original: " + ws.Timeout + "; alterado para: " + timeout);
                ws.Timeout = timeout;
            }
            // A network or SOAP failure thrown here is not caught in this method and reaches the
            // caller.
            string respostaSP = ws.EnvioLoteRPS(1, xml);
            Log.WriteLine("RESPOSTA\r\n" + respostaSP);
            doc = new XmlDocument();
            doc.LoadXml(respostaSP);
            string xmlListaErros = "";
            // The "*" namespace wildcard matches Sucesso in whatever namespace the reply uses.
            XmlNodeList listNodeRespostaSucesso = doc.GetElementsByTagName("Sucesso", "*");
            if (listNodeRespostaSucesso != null && listNodeRespostaSucesso.Count > 0 && listNodeRespostaSucesso[0].HasChildNodes)
            {
                // The text is compared case-sensitively with "false", so any other value,
                // including "False", takes the success branch.
                string sucesso = listNodeRespostaSucesso[0].FirstChild.Value;
                if (sucesso.Equals("false"))
                {
                    // Each Erro element becomes one MensagemRetorno. Its Codigo and Descricao
                    // children are matched by local name, so namespace prefixes do not matter.
                    XmlNodeList listaERROS = doc.GetElementsByTagName("Erro", "*");
                    if (listaERROS != null && listaERROS.Count > 0)
                    {
                        for (int i = 0; i < listaERROS.Count; i++)
                        {
                            XmlNode erro = listaERROS[i];
                            string Codigo = "";
                            string Descricao = "";
                            foreach (XmlNode campoErro in erro.ChildNodes)
                            {
                                if (campoErro.LocalName.Equals("Codigo")) Codigo = campoErro.InnerText;
                                else if (campoErro.LocalName.Equals("Descricao"))
                                {
                                    // A description longer than 200 characters after trimming is
                                    // trimmed and cut to its first 200 characters. A shorter one
                                    // is kept exactly as received, including surrounding
                                    // whitespace.
                                    if (campoErro.InnerText.Trim().Length > 200)
                                        Descricao = campoErro.InnerText.Trim().Substring(0, 200);
                                    else
                                        Descricao = campoErro.InnerText;
                                }
                            }
                            // The description is XML-escaped because it is placed inside element
                            // text. The code is inserted unescaped.
                            xmlListaErros += "<MensagemRetorno><Codigo>" + Codigo + "</Codigo><Mensagem>" + SecurityElement.Escape(Descricao) + "</Mensagem></MensagemRetorno>";
                        }
                    }
                    // The protocol for a rejected send is "serie.numero" of the first RPS, for
                    // example "A.15". The dot it contains is what BeltaroConsultarLoteRps later
                    // checks to decide whether to read the saved file instead of calling the
                    // service.
                    string protocolo = envio.ComplementoRps[0].IdentificacaoRps.Serie + "." + envio.ComplementoRps[0].IdentificacaoRps.Numero;
                    resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>"
                        + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote><DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss")
                        + "</DataRecebimento><Protocolo>" + protocolo  + "</Protocolo></EnviarLoteRpsResposta>";
                    // The stored lot-query answer always uses Situacao 3 and carries the errors
                    // collected above. If the reply had no Erro elements, the list is empty.
                    string consultarLoteRespostaErro = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno>" + xmlListaErros + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                    // The file key is "cnpj.serie.numero", for example "12345678000199.A.15". It
                    // matches the key LeArquivoConsultarloteRpsResposta rebuilds from the CNPJ and
                    // protocol, so the two must keep the same format.
                    string chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + protocolo;
                    GravaRetornoConsultarLote(consultarLoteRespostaErro, chave);
                }
                else
                {
                    // On success, only the first NumeroLote, DataEnvioLote and NumeroNFe elements
                    // in document order are read. A missing element leaves the value empty.
                    string numerolote = "";
                    XmlNodeList lista = doc.GetElementsByTagName("NumeroLote", "*");
                    if (lista != null && lista.Count > 0)
                    {
                        numerolote = lista[0].InnerText;
                    }
                    string dataenvio = "";
                    lista = doc.GetElementsByTagName("DataEnvioLote", "*");
                    if (lista != null && lista.Count > 0)
                    {
                        dataenvio = lista[0].InnerText;
                    }
                    string numNFe = "";
                    lista = doc.GetElementsByTagName("NumeroNFe", "*");
                    if (lista != null && lista.Count > 0)
                    {
                        numNFe = lista[0].InnerText;
                    }
                    // NumeroLote is used as both the lot number and the protocol, so a later lot
                    // query receives a value without a dot and goes to the service. numNFe is read
                    // but not written into this response.
                    resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + numerolote + "</NumeroLote><DataRecebimento>" + dataenvio + "</DataRecebimento><Protocolo>"
                        + numerolote + "</Protocolo></EnviarLoteRpsResposta>";
                }
            }
        }

        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_saopaulo BeltaroEnviarLoteRpsSincrono " + VERSAO);
        }
        
        /// <summary>
        /// Answers a lot query in one of two ways. A protocol containing a dot is answered from the
        /// file saved by a rejected send. Any other protocol is sent to the service's ConsultaLote
        /// operation, and the reply is mapped to Situacao 2 or 3 with messages, or to a Situacao 4
        /// response built from the note.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_saopaulo BeltaroConsultarLoteRps " + VERSAO);
            // The request is built as text. The inner Cabecalho resets the default namespace to
            // empty, so its children are unqualified while the root element stays in the municipal
            // namespace.
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + "<PedidoConsultaLote xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" "
                + "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.prefeitura.sp.gov.br/nfe\">\r\n";
            // The caller's protocol is sent as NumeroLote, matching BeltaroEnviarLoteRps, which
            // returns the lot number as the protocol on success.
            xml += "<Cabecalho Versao=\"1\" xmlns=\"\">\r\n<CPFCNPJRemetente>\r\n<CNPJ>" + envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "</CNPJ>\r\n</CPFCNPJRemetente>\r\n<NumeroLote>" + envio.ConsultarLoteRpsEnvio.Protocolo
                + "</NumeroLote>\r\n</Cabecalho>\r\n</PedidoConsultaLote>";
            Log.WriteLine("XML antes de ser assinado\r\n" + xml + "\r\n");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            if (certificado != null)
            {
                Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                AssinadorXml.AssinaXML(certificado, null, null, null, ref doc);
                xml = doc.OuterXml;
                Log.WriteLine("ENVIO assinado\r\n" + xml);
            }
            string respostaSP = "";
            // Protocols of the form "serie.numero" come only from rejected sends. They were never
            // accepted as lots, so they are answered locally.
            if (!envio.ConsultarLoteRpsEnvio.Protocolo.Contains("."))
            {
                proxy_saopaulo.LoteNFe ws = new proxy_saopaulo.LoteNFe();
                ws.Url = url;
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                if (url.StartsWith("https"))
                {
                    ws.ClientCertificates.Add(certificado);
                }
                string timeoutParam = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "Timeout").Trim();
                int timeout = 0;
                int.TryParse(timeoutParam, out timeout);
                if (timeout > 0)
                {
                    Log.WriteLine("Timeout original: " + ws.Timeout + "; alterado para: " + timeout);
                    ws.Timeout = timeout;
                }
                // The service is called only on this branch. The signing above runs for both
                // branches, even though the signed XML is discarded when the answer comes from the
                // file.
                respostaSP = ws.ConsultaLote(1, xml);
                Log.WriteLine("RESPOSTA\r\n" + respostaSP);
                doc = new XmlDocument();
                doc.LoadXml(respostaSP);
                string xmlListaErros = "";
                string situacaoSP = "";
                bool loteNaoProcessado = false;
                // If Sucesso is missing or empty, no branch below assigns resposta, and the caller
                // gets back whatever it passed in.
                XmlNodeList listNodeRespostaSucesso = doc.GetElementsByTagName("Sucesso", "*");
                if (listNodeRespostaSucesso != null && listNodeRespostaSucesso.Count > 0 && listNodeRespostaSucesso[0].HasChildNodes)
                {
                    string sucesso = listNodeRespostaSucesso[0].FirstChild.Value;
                    if (sucesso.Equals("false"))
                    {
                        Log.WriteLine("Entrou false");

                        XmlNodeList listaERROS = doc.GetElementsByTagName("Erro", "*");
                        if (listaERROS != null && listaERROS.Count > 0)
                        {
                            for (int i = 0; i < listaERROS.Count; i++)
                            {
                                Log.WriteLine("ERRO");

                                XmlNode erro = listaERROS[i];
                                string Codigo = "";
                                string Descricao = "";
                                foreach (XmlNode campoErro in erro.ChildNodes)
                                {
                                    if (campoErro.LocalName.Equals("Codigo")) Codigo = campoErro.InnerText;
                                    else if (campoErro.LocalName.Equals("Descricao"))
                                    {
                                        if (campoErro.InnerText.Trim().Length > 200)
                                            Descricao = campoErro.InnerText.Trim().Substring(0, 200);
                                        else
                                            Descricao = campoErro.InnerText;
                                    }
                                }
                                Log.WriteLine("LISTAERROS");
                                // Two codes are treated specially. 1107 replaces the service's
                                // text with a message naming the queried lot. 1999 does not change
                                // the text but marks the lot as not yet processed.
                                if (Codigo.Equals("1107"))
                                    Descricao = "NumeroLote " + envio.ConsultarLoteRpsEnvio.Protocolo + ", não encontrado na base de dados da prefeitura!";
                                else if (Codigo.Equals("1999"))
                                    loteNaoProcessado = true;
                                xmlListaErros += "<MensagemRetorno><Codigo>" + Codigo + "</Codigo><Mensagem>" + SecurityElement.Escape(Descricao) + "</Mensagem></MensagemRetorno>";
                            }
                        }
                        Log.WriteLine("Enviando Resposta");

                        // A single 1999 error anywhere in the list is enough for Situacao 2. Every
                        // other failure, including one with no Erro elements, reports Situacao 3.
                        if (loteNaoProcessado)
                            situacaoSP = "<Situacao>2</Situacao>";
                        else
                            situacaoSP = "<Situacao>3</Situacao>";

                        resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                            +situacaoSP + "<ListaMensagemRetorno>" + xmlListaErros + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                    }
                    else
                    {
                        Log.WriteLine("NOTA OK!");
                        // The note is filled from the reply and rendered before GravaXML runs. If
                        // saving the XML throws, resposta has already been assigned.
                        Nota nota = new Nota();
                        PopulaDadosNFSe(doc, nota);
                        resposta = ConsultarLoteRpsResposta(nota);
                        GravaXML(nota, respostaSP);
                    }
                }
            }else
            {
                // The file read never throws. A missing or unreadable file returns a Situacao 3
                // response with code 99 instead.
                resposta = LeArquivoConsultarloteRpsResposta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, envio.ConsultarLoteRpsEnvio.Protocolo);
            }
        }

        /// <summary>
        /// Looks up the note issued for one RPS, identified by registration, series and number,
        /// through the service's ConsultaNFe operation. It returns either a
        /// ConsultarNfseRpsResposta holding one CompNfse or a message list.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_saopaulo BeltaroConsultarNfseRps " + VERSAO);
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + "<PedidoConsultaNFe xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" "
                +"xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.prefeitura.sp.gov.br/nfe\">\r\n";
            // The registration is sent as given, with no padding, unlike the send path, which pads
            // it to 8 digits.
            xml += "<Cabecalho Versao=\"1\" xmlns=\"\">\r\n<CPFCNPJRemetente>\r\n<CNPJ>" + envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + 
                "</CNPJ>\r\n</CPFCNPJRemetente>\r\n</Cabecalho>\r\n<Detalhe xmlns=\"\">\r\n<ChaveRPS>\r\n<InscricaoPrestador>" + envio.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal + "</InscricaoPrestador>\r\n" +
                "<SerieRPS>" + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie + "</SerieRPS>\r\n<NumeroRPS>" + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero + "</NumeroRPS>\r\n</ChaveRPS>\r\n</Detalhe>"
                +"\r\n</PedidoConsultaNFe>";
            Log.WriteLine("XML antes de ser assinado\r\n" + xml + "\r\n");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            if (certificado != null)
            {
                Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                AssinadorXml.AssinaXML(certificado, null, null, null, ref doc);
                xml = doc.OuterXml;
                Log.WriteLine("ENVIO assinado\r\n" + xml);
            }
           
            proxy_saopaulo.LoteNFe ws = new proxy_saopaulo.LoteNFe();
            ws.Url = url;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
            {
                ws.ClientCertificates.Add(certificado);
            }
            string timeoutParam = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "Timeout").Trim();
            int timeout = 0;
            int.TryParse(timeoutParam, out timeout);
            if (timeout > 0)
            {
                Log.WriteLine("Timeout original: " + ws.Timeout + "; alterado para: " + timeout);
                ws.Timeout = timeout;
            }
            string respostaSP = ws.ConsultaNFe(1, xml);
            Log.WriteLine("RESPOSTA\r\n" + respostaSP);
            doc = new XmlDocument();
            doc.LoadXml(respostaSP);
            string xmlListaErros = "";
            XmlNodeList listNodeRespostaSucesso = doc.GetElementsByTagName("Sucesso", "*");
            // Alerta is read alongside Sucesso because a reply can report success and still carry
            // alerts, and this method treats any alert as a failure.
            XmlNodeList listNodeRespostaAlerta = doc.GetElementsByTagName("Alerta", "*");
            if (listNodeRespostaSucesso != null && listNodeRespostaSucesso.Count > 0 && listNodeRespostaSucesso[0].HasChildNodes)
            {
                string sucesso = listNodeRespostaSucesso[0].FirstChild.Value;
                // When alerts are present, the response is an error list even if Sucesso is
                // "true", and the note data in the reply is not returned.
                if (sucesso.Equals("false") || ( listNodeRespostaAlerta!=null && listNodeRespostaAlerta.Count>0) )
                {
                    Log.WriteLine("Entrou false");
                    XmlNodeList listaERROS = null;
                    // Alerts replace errors rather than adding to them. When both kinds exist,
                    // only the Alerta elements are reported.
                    if (listNodeRespostaAlerta != null && listNodeRespostaAlerta.Count > 0)
                        listaERROS = doc.GetElementsByTagName("Alerta", "*");
                    else
                        listaERROS = doc.GetElementsByTagName("Erro", "*");
                    if (listaERROS != null && listaERROS.Count > 0)
                    {
                        for (int i = 0; i < listaERROS.Count; i++)
                        {
                            Log.WriteLine("ERRO");

                            XmlNode erro = listaERROS[i];
                            string Codigo = "";
                            string Descricao = "";
                            foreach (XmlNode campoErro in erro.ChildNodes)
                            {
                                if (campoErro.LocalName.Equals("Codigo")) Codigo = campoErro.InnerText;
                                else if (campoErro.LocalName.Equals("Descricao"))
                                {
                                    if (campoErro.InnerText.Trim().Length > 200)
                                        Descricao = campoErro.InnerText.Trim().Substring(0, 200);
                                    else
                                        Descricao = campoErro.InnerText;
                                }
                            }
                            Log.WriteLine("LISTAERROS");
                            xmlListaErros += "<MensagemRetorno><Codigo>" + Codigo + "</Codigo><Mensagem>" + SecurityElement.Escape(Descricao) + "</Mensagem></MensagemRetorno>";
                        }
                    }
                    Log.WriteLine("Enviando Resposta");

                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>"
                        + xmlListaErros + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
                else
                {
                    Log.WriteLine("NOTA OK!");
                    // The same Nota path as the lot query, but rendered through CompNfse, which
                    // includes prestador and tomador details.
                    Nota nota = new Nota();
                    PopulaDadosNFSe(doc, nota);
                    resposta = ConsultarNfseRpsResposta(nota);
                    GravaXML(nota, respostaSP);
                }
            }
        }
        
        /// <summary>
        /// Looks up a single note by its number through ConsultaNFe. Only the start of the
        /// requested range is used, and the end of the range is ignored.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_saopaulo BeltaroConsultarNfse " + VERSAO);
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + "<PedidoConsultaNFe xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" "
                +"xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.prefeitura.sp.gov.br/nfe\">\r\n";
            // NumeroNfseInicial is normalised by retornaNumeroNfse, so a long composite number
            // such as "123456700000042" is sent as 42.
            xml += "<Cabecalho Versao=\"1\" xmlns=\"\">\r\n<CPFCNPJRemetente>\r\n<CNPJ>" + envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item +
                "</CNPJ>\r\n</CPFCNPJRemetente>\r\n</Cabecalho>\r\n<Detalhe xmlns=\"\">\r\n<ChaveNFe>\r\n<InscricaoPrestador>" + envio.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal + "</InscricaoPrestador>\r\n" +
                 "<NumeroNFe>" + retornaNumeroNfse(envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial) + "</NumeroNFe>\r\n</ChaveNFe>\r\n</Detalhe>"
                + "\r\n</PedidoConsultaNFe>";
            Log.WriteLine("XML antes de ser assinado\r\n" + xml + "\r\n");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            if (certificado != null)
            {
                Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                AssinadorXml.AssinaXML(certificado, null, null, null, ref doc);
                xml = doc.OuterXml;
                Log.WriteLine("ENVIO assinado\r\n" + xml);
            }

            proxy_saopaulo.LoteNFe ws = new proxy_saopaulo.LoteNFe();
            ws.Url = url;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
            {
                ws.ClientCertificates.Add(certificado);
            }
            string timeoutParam = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "Timeout").Trim();
            int timeout = 0;
            int.TryParse(timeoutParam, out timeout);
            if (timeout > 0)
            {
                Log.WriteLine("Timeout original: " + ws.Timeout + "; alterado para: " + timeout);
                ws.Timeout = timeout;
            }
            // Handles the reply the same way as BeltaroConsultarNfseRps: any Alerta turns the
            // answer into a message list, and the message list uses alerts in place of errors.
            string respostaSP = ws.ConsultaNFe(1, xml);
            Log.WriteLine("RESPOSTA\r\n" + respostaSP);
            doc = new XmlDocument();
            doc.LoadXml(respostaSP);
            string xmlListaErros = "";
            XmlNodeList listNodeRespostaSucesso = doc.GetElementsByTagName("Sucesso", "*");
            XmlNodeList listNodeRespostaAlerta = doc.GetElementsByTagName("Alerta", "*");
            if (listNodeRespostaSucesso != null && listNodeRespostaSucesso.Count > 0 && listNodeRespostaSucesso[0].HasChildNodes)
            {
                string sucesso = listNodeRespostaSucesso[0].FirstChild.Value;
                // Sucesso must still be present with content. Without it, resposta is not
                // assigned, whether or not alerts exist.
                if (sucesso.Equals("false") || (listNodeRespostaAlerta != null && listNodeRespostaAlerta.Count > 0))
                {
                    Log.WriteLine("Entrou false");
                    XmlNodeList listaERROS = null;
                    if (listNodeRespostaAlerta != null && listNodeRespostaAlerta.Count > 0)
                        listaERROS = doc.GetElementsByTagName("Alerta", "*");
                    else
                        listaERROS = doc.GetElementsByTagName("Erro", "*");
                    if (listaERROS != null && listaERROS.Count > 0)
                    {
                        for (int i = 0; i < listaERROS.Count; i++)
                        {
                            XmlNode erro = listaERROS[i];
                            string Codigo = "";
                            string Descricao = "";
                            foreach (XmlNode campoErro in erro.ChildNodes)
                            {
                                if (campoErro.LocalName.Equals("Codigo")) Codigo = campoErro.InnerText;
                                else if (campoErro.LocalName.Equals("Descricao"))
                                {
                                    if (campoErro.InnerText.Trim().Length > 200)
                                        Descricao = campoErro.InnerText.Trim().Substring(0, 200);
                                    else
                                        Descricao = campoErro.InnerText;
                                }
                            }
                            Log.WriteLine("LISTAERROS");
                            xmlListaErros += "<MensagemRetorno><Codigo>" + Codigo + "</Codigo><Mensagem>" + SecurityElement.Escape(Descricao) + "</Mensagem></MensagemRetorno>";
                        }
                    }
                    Log.WriteLine("Enviando Resposta");
                    
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" 
                        + xmlListaErros + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }
                else
                {
                    Log.WriteLine("NOTA OK!");
                    Nota nota = new Nota();
                    PopulaDadosNFSe(doc, nota);
                    // The success response wraps the single CompNfse in a ListaNfse inside
                    // ConsultarNfseFaixaResposta.
                    resposta = ConsultarNfseResposta(nota);
                    GravaXML(nota, respostaSP);
                }
            }
        }

        /// <summary>
        /// Cancels one note by registration and number. The request carries an
        /// AssinaturaCancelamento computed from those two values, and the document may also be
        /// XML-signed. Success is confirmed with data taken from the request itself, because the
        /// reply carries no note data that is used.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_saopaulo BeltaroCancelarNfse " + VERSAO);
            // The cancel key must use the same normalised number that is placed in NumeroNFe
            // below; otherwise the service would receive a signature over a different number.
            string chaveAssinatura = GeraChaveAssinaturaCancelamento(certificado, envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal, retornaNumeroNfse(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero));
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + "<PedidoCancelamentoNFe xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" "
                +"xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.prefeitura.sp.gov.br/nfe\">\r\n";
            // The registration in ChaveNFe is sent unpadded. The signature key pads it to 8
            // digits, so both describe the same value.
            xml += "<Cabecalho Versao=\"1\" xmlns=\"\">\r\n<CPFCNPJRemetente>\r\n<CNPJ>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item +
                "</CNPJ>\r\n</CPFCNPJRemetente>\r\n<transacao>false</transacao>\r\n</Cabecalho>\r\n<Detalhe xmlns=\"\">\r\n<ChaveNFe>\r\n<InscricaoPrestador>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</InscricaoPrestador>\r\n"
                + "<NumeroNFe>" + retornaNumeroNfse(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero) + "</NumeroNFe>\r\n</ChaveNFe>\r\n<AssinaturaCancelamento>" + chaveAssinatura
                + "</AssinaturaCancelamento>\r\n</Detalhe>\r\n</PedidoCancelamentoNFe>";
            Log.WriteLine("XML antes de ser assinado\r\n" + xml + "\r\n");
            
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            if (certificado != null)
            {
                AssinadorXml.AssinaXML(certificado, null, null, null, ref doc);
                xml = doc.OuterXml;
                Log.WriteLine("ENVIO assinado\r\n" + xml);
            }
            
            proxy_saopaulo.LoteNFe ws = new proxy_saopaulo.LoteNFe();
            ws.Url = url;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
            {
                ws.ClientCertificates.Add(certificado);
            }
            string timeoutParam = FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "Timeout").Trim();
            int timeout = 0;
            int.TryParse(timeoutParam, out timeout);
            if (timeout > 0)
            {
                Log.WriteLine("Timeout original: " + ws.Timeout + "; alterado para: " + timeout);
                ws.Timeout = timeout;
            }
            // The reply is parsed the same way as the query methods: alerts or Sucesso "false"
            // produce a message list.
            string respostaSP = ws.CancelamentoNFe(1, xml);
            Log.WriteLine("RESPOSTA\r\n" + respostaSP);
            doc = new XmlDocument();
            doc.LoadXml(respostaSP);
            string xmlListaErros = "";
            XmlNodeList listNodeRespostaSucesso = doc.GetElementsByTagName("Sucesso", "*");
            XmlNodeList listNodeRespostaAlerta = doc.GetElementsByTagName("Alerta", "*");
            if (listNodeRespostaSucesso != null && listNodeRespostaSucesso.Count > 0 && listNodeRespostaSucesso[0].HasChildNodes)
            {
                string sucesso = listNodeRespostaSucesso[0].FirstChild.Value;
                // An alert alone, even with Sucesso "true", is reported as a failed cancellation.
                if (sucesso.Equals("false") || (listNodeRespostaAlerta != null && listNodeRespostaAlerta.Count > 0))
                {
                    Log.WriteLine("Entrou false");
                    XmlNodeList listaERROS = null;
                    if (listNodeRespostaAlerta != null && listNodeRespostaAlerta.Count > 0)
                        listaERROS = doc.GetElementsByTagName("Alerta", "*");
                    else
                        listaERROS = doc.GetElementsByTagName("Erro", "*");
                    if (listaERROS != null && listaERROS.Count > 0)
                    {
                        for (int i = 0; i < listaERROS.Count; i++)
                        {
                            XmlNode erro = listaERROS[i];
                            string Codigo = "";
                            string Descricao = "";
                            foreach (XmlNode campoErro in erro.ChildNodes)
                            {
                                if (campoErro.LocalName.Equals("Codigo")) Codigo = campoErro.InnerText;
                                else if (campoErro.LocalName.Equals("Descricao"))
                                {
                                    if (campoErro.InnerText.Trim().Length > 200)
                                        Descricao = campoErro.InnerText.Trim().Substring(0, 200);
                                    else
                                        Descricao = campoErro.InnerText;
                                }
                            }
                            Log.WriteLine("LISTAERROS");
                            xmlListaErros += "<MensagemRetorno><Codigo>" + Codigo + "</Codigo><Mensagem>" + SecurityElement.Escape(Descricao) + "</Mensagem></MensagemRetorno>";
                        }
                    }
                    Log.WriteLine("Enviando Resposta");

                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>"
                        + xmlListaErros + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
                else
                {
                    Log.WriteLine("CANCELAMENTO OK!");
                    // On success, the Nota is filled from the request plus the current local time,
                    // and CancelarResposta renders it. No note data is read from the reply.
                    Nota nota = new Nota();
                    PopulaDadosCancelamentoNFSe(envio, nota);
                    resposta = CancelarResposta(nota);
                }
            }
        }

        ///////////////////////
        string ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig, X509Certificate2 certificado)
        {
            // Only the first RPS of the lot is converted. The output always declares QtdRPS 1, and
            // the header totals equal that RPS's own values.
            tcInfDeclaracaoPrestacaoServico infDec = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            int munPrestador = orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
            int munServico = infDec.Servico.CodigoMunicipio;
            string tributacao="";
            // An optional per-RPS override, looked up by number, series and type and upper-cased,
            // so "m" and "M" are treated alike.
            string tributacaoRPS = FunGenericas.BuscaCampoComplementoRps(orig, "TributacaoRPS", infDec.Rps.IdentificacaoRps.Numero, infDec.Rps.IdentificacaoRps.Serie, infDec.Rps.IdentificacaoRps.Tipo).ToUpper();
            Log.WriteLine("tipoDeTributaçãoRPS: " + tributacaoRPS);
            // An override is used only if it is one of the eight listed letters. Any other value
            // is only logged, and tributacao then stays empty.
            if (!tributacaoRPS.Equals(""))
            {
                // Without an override, the code is derived from the municipalities and the ISS
                // value.
                if (tributacaoRPS.Equals("D") || tributacaoRPS.Equals("M") || tributacaoRPS.Equals("N") || tributacaoRPS.Equals("R") || tributacaoRPS.Equals("S") || tributacaoRPS.Equals("X") || tributacaoRPS.Equals("V") || tributacaoRPS.Equals("P"))
                    tributacao = tributacaoRPS;
                else
                    Log.WriteLine("Tributação incorreta, são aceito apenas o dados: D,M,N,R,S,X,V,P, para saber mais sobre os códigos\u00A0 da tributação favor acessar o manual da prefeitura.");
            }
            else
            {
                // Prestador and service in the same municipality give "T", otherwise "F". For
                // example, equal codes with ValorIss 0 end as "A", and different codes with
                // ValorIss 0 end as "B".
                if (munPrestador == munServico)
                    tributacao = "T";
                else
                    tributacao = "F";
                // A zero ISS value replaces T or F with A or B, keeping the same same-municipality
                // test. The comparison here reads the same fields as munPrestador and munServico.
                if (infDec.Servico.Valores.ValorIss == 0)
                {
                    if (orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio)
                        tributacao = "A";
                    else
                        tributacao = "B";
                }
            }
            // opcao is "3" when the tomador has no CPF/CNPJ, "2" for a CNPJ and "1" for a CPF. It
            // feeds the signature key. mascara names the element used for the tomador document in
            // the XML.
            string opcao = "3";
            string mascara = "";
            tcDadosTomador tomador = infDec.Tomador;
            if (tomador != null && tomador.IdentificacaoTomador != null)
            {
                if (tomador.IdentificacaoTomador.CpfCnpj != null)
                {
                    // Anything that is not a CNPJ choice is treated as a CPF.
                    opcao = (tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? "2" : "1");
                    mascara = (tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? "CNPJ" : "CPF");
                }
            }
            // Two spellings of the same flag are needed: "S" or "N" goes into the signature key
            // and "true" or "false" into the ISSRetido element. Only the value 1 counts as
            // retained.
            string issRetido = (orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.IssRetido == 1 ? "S" : "N");
            // Any IssRetido value other than 1, including 0 or 2, produces "false".
            string issRetidoXml = (orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.IssRetido == 1 ? "true" : "false");
            string cpfCnpjT = "";
            if (tomador != null && tomador.IdentificacaoTomador != null)
            {
                if (tomador.IdentificacaoTomador.CpfCnpj != null)
                    cpfCnpjT = tomador.IdentificacaoTomador.CpfCnpj.Item;
            }
            // The signature key is computed before the dot is removed from ItemListaServico below.
            // GeraChaveAssinatura strips the dots itself, so the order does not change the key.
            string assinatura = GeraChaveAssinatura(certificado,
                orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal,
                orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie,
                orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero,
                orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao,
                "N",
                tributacao,
                orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos,
                orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes,
                orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ItemListaServico,
                issRetido,
                opcao,
                cpfCnpjT);
            // Removes only the first dot, for example "7.02" becomes "702". The result is written
            // back into the caller's object, so the caller sees the changed ItemListaServico after
            // this call.
            int ponto = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ItemListaServico.IndexOf('.');
            if (ponto > -1)
                orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ItemListaServico = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ItemListaServico.Remove(ponto, 1);
            // The root is in the municipal namespace. Cabecalho and RPS reset the default
            // namespace to empty, so their children are unqualified.
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + "<PedidoEnvioLoteRPS xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" "
                + "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.prefeitura.sp.gov.br/nfe\">\r\n";
            // Decimal values are formatted with the current culture and then have any comma
            // replaced by a dot, so 150,50 is sent as 150.50 on a comma-decimal system.
            xml += "<Cabecalho Versao=\"1\" xmlns=\"\">\r\n<CPFCNPJRemetente>\r\n<CNPJ>" + orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "</CNPJ>\r\n</CPFCNPJRemetente>\r\n<transacao>false</transacao>\r\n" +
                "<dtInicio>" + orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-dd") + "</dtInicio>\r\n" +
                "<dtFim>" + orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-dd") + "</dtFim>\r\n" +
                "<QtdRPS>1</QtdRPS>\r\n<ValorTotalServicos>" + orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos.ToString().Replace(',','.') +"</ValorTotalServicos>\r\n" +
                "<ValorTotalDeducoes>" + orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes.ToString().Replace(',','.') + "</ValorTotalDeducoes>\r\n</Cabecalho>" +
                "\r\n<RPS xmlns=\"\">\r\n<Assinatura>" + assinatura + "</Assinatura>\r\n" +
                "<ChaveRPS>\r\n<InscricaoPrestador>" + orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal.Trim().PadLeft(8, '0') + "</InscricaoPrestador>\r\n" +
                "<SerieRPS>" + orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "</SerieRPS>\r\n" +
                "<NumeroRPS>" + orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + "</NumeroRPS>\r\n</ChaveRPS>\r\n" +
                "<TipoRPS>RPS</TipoRPS>\r\n<DataEmissao>" + orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-dd") + "</DataEmissao>\r\n" +
                "<StatusRPS>N</StatusRPS>\r\n<TributacaoRPS>" + tributacao + "</TributacaoRPS>\r\n" +
                "<ValorServicos>" + orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos.ToString().Replace(',', '.') + "</ValorServicos>\r\n" +
                "<ValorDeducoes>" + orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes.ToString().Replace(',', '.') + "</ValorDeducoes>\r\n" +
                "<ValorPIS>"      + orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis.ToString().Replace(',', '.')  + "</ValorPIS>\r\n" +
                "<ValorCOFINS>"   + orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins.ToString().Replace(',', '.') + "</ValorCOFINS>\r\n" +
                "<ValorINSS>"     + orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss.ToString().Replace(',', '.')   + "</ValorINSS>\r\n" +
                "<ValorIR>"       + orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr.ToString().Replace(',', '.')     + "</ValorIR>\r\n" +
                "<ValorCSLL>"     + orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll.ToString().Replace(',', '.')   + "</ValorCSLL>\r\n" +
                "<CodigoServico>" + orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ItemListaServico + "</CodigoServico>\r\n" +
                "<AliquotaServicos>" + (orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota / 100).ToString().Replace(',', '.') + "</AliquotaServicos>\r\n" +
                "<ISSRetido>" + issRetidoXml + "</ISSRetido>\r\n";
            // The tomador block is optional. Without a tomador or its identification, no tomador
            // elements are written at all.
            if (tomador != null && tomador.IdentificacaoTomador != null)
            {
                if (tomador.IdentificacaoTomador.CpfCnpj != null)
                {
                    xml += "<CPFCNPJTomador>\r\n" +
                "<" + mascara + ">" + cpfCnpjT + "</" + mascara + ">\r\n</CPFCNPJTomador>\r\n" ;
                }
                // The tomador's municipal registration is sent only when it is non-empty and the
                // tomador's address municipality equals 3550308, the same code the cancel path
                // stores as codigoMunicipio.
                if (tomador.IdentificacaoTomador.InscricaoMunicipal != null && tomador.IdentificacaoTomador.InscricaoMunicipal != "" && tomador.Endereco != null && tomador.Endereco.CodigoMunicipio.Equals(3550308))
                {
                    xml+="<InscricaoMunicipalTomador>" + tomador.IdentificacaoTomador.InscricaoMunicipal + "</InscricaoMunicipalTomador>\r\n";
                }
                // Free-text tomador fields are escaped because they are inserted into element
                // text. Number, city code, UF, CEP and e-mail are inserted unescaped.
                xml += "<RazaoSocialTomador>" + SecurityElement.Escape(tomador.RazaoSocial) + "</RazaoSocialTomador>\r\n";
                if (tomador.Endereco != null)
                {
                    // The street type is always written as the constant "R", and Cidade receives
                    // the numeric municipality code.
                    xml += "<EnderecoTomador>\r\n<TipoLogradouro>R</TipoLogradouro>\r\n<Logradouro>" + SecurityElement.Escape(tomador.Endereco.Endereco) + "</Logradouro>\r\n"
                        + "<NumeroEndereco>" + tomador.Endereco.Numero + "</NumeroEndereco>\r\n<ComplementoEndereco>" + SecurityElement.Escape(tomador.Endereco.Complemento) + "</ComplementoEndereco>\r\n"
                        + "<Bairro>" + SecurityElement.Escape(tomador.Endereco.Bairro) + "</Bairro>\r\n<Cidade>" + tomador.Endereco.CodigoMunicipio + "</Cidade>\r\n<UF>" + tomador.Endereco.Uf + "</UF>\r\n"
                        + "<CEP>" + tomador.Endereco.Cep + "</CEP>\r\n</EnderecoTomador>\r\n";
                }
                // The e-mail element is written whenever Contato exists, even if the Email value
                // itself is empty.
                if (tomador.Contato != null)
                    xml += "<EmailTomador>" + tomador.Contato.Email + "</EmailTomador>\r\n";
            }
            // The description is escaped and closes the RPS and the root. The returned string is
            // still unsigned.
            xml += "<Discriminacao>" + SecurityElement.Escape(orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Discriminacao) + "</Discriminacao>\r\n</RPS>\r\n</PedidoEnvioLoteRPS>";
            Log.WriteLine("XML antes de ser assinado\r\n" + xml + "\r\n");
            return xml;
        }

        /// <summary>
        /// Builds the AssinaturaCancelamento value. It signs an ASCII key of the 8-digit
        /// registration followed by the 12-digit note number, using SHA-1 with RSA PKCS#1 v1.5, and
        /// returns it as Base64. For example, "1234567" and "42" give the key
        /// "01234567000000000042".
        /// </summary>
        private static string GeraChaveAssinaturaCancelamento(X509Certificate2 certificado,
            string InscricaoPrestador, string NumeroNFe)
        {
            // The values are left-padded but not cut, so inputs longer than 8 or 12 characters
            // produce a longer key.
            string cChaveAss = InscricaoPrestador.Trim().PadLeft(8, '0') +
                   NumeroNFe.Trim().PadLeft(12, '0');

            Log.WriteLine("Chave utilizada para geração da tag de assinatura\r\n" + cChaveAss + "\r\n");

            // The same hash-then-sign sequence as GeraChaveAssinatura. The SHA-1 digest is signed
            // by the certificate's private key.
            System.Security.Cryptography.SHA1 SH = new SHA1CryptoServiceProvider();
            // Encoding.Default uses the system's default code page. For the digits used here this
            // gives one byte per character.
            byte[] buffer1 = System.Text.Encoding.Default.GetBytes(cChaveAss);

            byte[] buffer2 = SH.ComputeHash(buffer1);

            // Needs a certificate with an accessible RSA private key exposed as
            // RSACryptoServiceProvider. A null certificate fails here.
            RSACryptoServiceProvider rsaCSP = (RSACryptoServiceProvider)certificado.PrivateKey;

            RSAPKCS1SignatureFormatter rsaFormatter = new RSAPKCS1SignatureFormatter(rsaCSP);
            //Definindo o algoritmo do hash
            rsaFormatter.SetHashAlgorithm("SHA1");
            // CreateSignature receives the precomputed SHA-1 hash, which is why SetHashAlgorithm
            // must name SHA1 first.
            byte[] Result = rsaFormatter.CreateSignature(buffer2);
            string cResult = System.Convert.ToBase64String(Result);

            Log.WriteLine("Assinatura criptografada e convertida para a base 64\r\n" + cResult + "\r\n");

            return cResult;
        }

        /// <summary>
        /// Builds the per-RPS Assinatura value from a fixed-width key. The key is the 8-digit
        /// registration, the series padded right to 5, the number padded left to 12, the date as
        /// yyyyMMdd, tributacao, status, ISS flag, services and deductions as 15 digits each, the
        /// service code padded to 5, the document type and the document padded to 14. The key is
        /// hashed with SHA-1, signed with RSA and returned as Base64.
        /// </summary>
        private static string GeraChaveAssinatura(X509Certificate2 certificado,
            string InscricaoPrestador, string SerieRPS, string NumeroRPS, DateTime DataEmissao,
            string StatusRPS, string TributacaoRPS, decimal ValorServicos, decimal ValorDeducoes,
            string CodigoServico, string IssRetido, string IdtCPFCNPJTomador, string CPFCNPJTomador)
        {

            //Montando a string para criar assinatura do envio
            string cChaveAss = InscricaoPrestador.Trim().PadLeft(8, '0') +
                   SerieRPS.Trim().PadRight(5, ' ') +
                   NumeroRPS.Trim().PadLeft(12, '0') +
                   DataEmissao.ToString("yyyyMMdd") +
                   TributacaoRPS +
                   StatusRPS +
                   IssRetido +
                   ValorServicos.ToString("0000000000000.00").Remove(13, 1) +
                   ValorDeducoes.ToString("0000000000000.00").Remove(13, 1) +
                   CodigoServico.Replace(".", "").PadLeft(5, '0') +
                   IdtCPFCNPJTomador +
                   CPFCNPJTomador.PadLeft(14, '0');
                   
            // Worked example: registration "1234567", series "A", number "15", tributacao "T",
            // status "N", ISS "N", services 150.50, deductions 0, code "7.02", opcao "2" and an
            // empty document. These give "01234567A    000000000015", then the date, then
            // "TNN000000000015050000000000000000007022" followed by fourteen zeros. The amounts
            // come from formatting "0000000000150.50" and removing the separator at index 13, so
            // any culture's single-character separator is dropped.
            Log.WriteLine("Chave utilizada para geração da tag de assinatura\r\n" + cChaveAss + "\r\n");

            System.Security.Cryptography.SHA1 SH = new SHA1CryptoServiceProvider();
            byte[] buffer1 = System.Text.Encoding.Default.GetBytes(cChaveAss);
            
            byte[] buffer2 = SH.ComputeHash(buffer1);
            
            RSACryptoServiceProvider rsaCSP = (RSACryptoServiceProvider)certificado.PrivateKey;
            
            RSAPKCS1SignatureFormatter rsaFormatter = new RSAPKCS1SignatureFormatter(rsaCSP);
            //Definindo o algoritmo do hash
            rsaFormatter.SetHashAlgorithm("SHA1");
            byte[] Result = rsaFormatter.CreateSignature(buffer2);
            string cResult = System.Convert.ToBase64String(Result);
            
            Log.WriteLine("Assinatura criptografada e convertida para a base 64\r\n" + cResult + "\r\n");

            return cResult;
        }

        /// <summary>
        /// Normalises a note number to a plain integer string. Inputs longer than 11 characters
        /// after trimming keep only the part from index 7 on. For example, "123456700000042"
        /// becomes "00000042" and then "42", and "000123" becomes "123". An empty string gives "0".
        /// </summary>
        public static string retornaNumeroNfse(string numeroNfse)
        {
            int numNfse = 0;
            // The length test uses the trimmed text, but Substring works on the untrimmed string,
            // so leading spaces shift the cut point.
            if (numeroNfse.Trim().Length > 11)
                numeroNfse = (long.Parse(numeroNfse.Substring(7))).ToString();
            // The parsed value must fit in an int; otherwise int.Parse throws.
            if (numeroNfse != null && numeroNfse != "")
                numNfse = int.Parse(numeroNfse);
            return numNfse.ToString();
        }

        /// <summary>
        /// Renders a successful lot query as Situacao 4 with one CompNfse. Only number,
        /// verification code, dates, value, RPS key, ISS flag, service code, description and
        /// tomador name come from the note. The other elements hold fixed values or
        /// nota.codigoMunicipio, which is "0" on this path.
        /// </summary>
        private string ConsultarLoteRpsResposta(Nota nota)
        {
            string ConsultarLoteRpsResposta = "";
            //Montando resposta

            ConsultarLoteRpsResposta="<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"+
            "<Situacao>4</Situacao><ListaNfse>" +
            "<CompNfse>" +
            "<Nfse versao=\"2.00\">" +
            "<InfNfse>"+
            "<Numero>" + nota.NumeroNFe + "</Numero>"+
            "<CodigoVerificacao>" + nota.CodigoVerificacao + "</CodigoVerificacao>"+
            "<DataEmissao>"+nota.DataEmissaoNFe+"</DataEmissao>"+
            "<ValoresNfse>" +
            "<ValorLiquidoNfse>"+nota.ValorServicos+"</ValorLiquidoNfse>"+
            "</ValoresNfse>"+
            "<EnderecoPrestadorServico>" +
            "<CodigoMunicipio>" + nota.codigoMunicipio + "</CodigoMunicipio>" +
            "</EnderecoPrestadorServico>" +
            "<OrgaoGerador>" +
            "<CodigoMunicipio>" + nota.codigoMunicipio + "</CodigoMunicipio>" +
            "<Uf>" + nota.UF + "</Uf>" +
            "</OrgaoGerador>" +
            "<DeclaracaoPrestacaoServico>" +
            "<InfDeclaracaoPrestacaoServico>" +
            "<Rps>" +
            "<IdentificacaoRps>" +
            "<Numero>" + nota.NumeroRPS + "</Numero>" +
            "<Serie>" + nota.SerieRPS + "</Serie>" +
            "<Tipo>1</Tipo>" +
            "</IdentificacaoRps>" +
            "<DataEmissao>" + nota.DataEmissaoRPS + "</DataEmissao>" +
            " <Status>1</Status>" +
            "</Rps>"+
            "<Competencia>" + nota.DataEmissaoNFe + "</Competencia>" +
            "<Servico>" +
            "<Valores>" +
            "<ValorServicos>"+nota.ValorServicos+"</ValorServicos>" +
            "</Valores>" +
            "<IssRetido>" + (nota.ISSRetido.Equals("True", StringComparison.OrdinalIgnoreCase) ? "1" : "2") + "</IssRetido>" +
            "<ItemListaServico>" + nota.CodigoServico + "</ItemListaServico>" +
            "<CodigoCnae>0000</CodigoCnae>" +
            "<Discriminacao>" + nota.Discriminacao + "</Discriminacao>" +
            "<CodigoMunicipio>" + nota.codigoMunicipio + "</CodigoMunicipio>" +
            "<CodigoPais>1058</CodigoPais>" +
            "<ExigibilidadeISS>1</ExigibilidadeISS>" +
            "</Servico>" +
            "<Prestador></Prestador>"+
            "<Tomador>" +
            "<IdentificacaoTomador></IdentificacaoTomador>" +
            "<RazaoSocial>" + nota.RazaoSocialTomador + "</RazaoSocial>" +
            "<Endereco>" +
            "<CodigoMunicipio>" + nota.codigoMunicipio + "</CodigoMunicipio>" +
            "</Endereco>" +
            "<Contato></Contato>" +
            "</Tomador>" +
            "<OptanteSimplesNacional>2</OptanteSimplesNacional>" +
            "<IncentivoFiscal>2</IncentivoFiscal>" +
            "</InfDeclaracaoPrestacaoServico>" +
            "</DeclaracaoPrestacaoServico>" +
            "</InfNfse>" +
            "</Nfse>" +
            "</CompNfse>" +
            "</ListaNfse>" +
            "</ConsultarLoteRpsResposta>";

            return ConsultarLoteRpsResposta;
        }

        /// <summary>
        /// Wraps the single CompNfse in a ListaNfse for the range-query response.
        /// </summary>
        private string ConsultarNfseResposta(Nota nota)
        {
            string resposta = "";
            //Montando resposta
            resposta = "<?xml version=\"1.0\"?><ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" "
                + "xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse>" + CompNfse(nota) + "</ListaNfse></ConsultarNfseFaixaResposta>";

            return resposta;
        }

        /// <summary>
        /// Reads one field from the service reply and returns its text XML-escaped, or "" when it
        /// is not found. When pai is null, it takes the first element with that local name anywhere
        /// in the document. Otherwise it searches only the direct children of the first pai
        /// element.
        /// </summary>
        public static string GravaParametro(XmlDocument doc, string nomeCampo, string pai)
        {
            // When pai is given, children are matched on Name, which includes any namespace
            // prefix, while pai itself is found by local name.
            if (pai != null)
            {
                XmlNodeList listaCampos = doc.GetElementsByTagName(pai, "*");
                if (listaCampos != null && listaCampos.Count > 0)
                {
                    if (listaCampos[0].HasChildNodes)
                    {
                        // Only direct children of the first pai element are checked, and the first
                        // child with a matching name wins.
                        foreach (XmlNode campo in (listaCampos[0].ChildNodes))
                        {
                            if (campo.Name.Equals(nomeCampo))
                            {
                                return SecurityElement.Escape(campo.InnerText);
                            }
                        }
                    }
                }
            }
            else
            {
                // The first match in document order is used, so a name that appears in several
                // places returns only its first occurrence.
                XmlNodeList listaCampos = doc.GetElementsByTagName(nomeCampo, "*");
                if (listaCampos != null && listaCampos.Count > 0)
                {
                    // An element with no child nodes, such as an empty tag, gives "" rather than
                    // an empty escaped string.
                    if (listaCampos[0].HasChildNodes)
                    {
                        return SecurityElement.Escape(listaCampos[0].InnerText);
                    }
                }
                return "";
            }
            return "";
        }

        /// <summary>
        /// Fills a Nota for the cancel confirmation from the request alone. Fields it does not set
        /// keep their defaults.
        /// </summary>
        private static void PopulaDadosCancelamentoNFSe(BeltaroCancelarNfseEnvio envio, Nota dadosNFSe)
        {
            // The confirmation DataHora is the local time on this machine at response time,
            // formatted without a time zone.
            DateTime hoje = DateTime.Now;

            dadosNFSe.InscricaoPrestador = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dadosNFSe.CNPJ_Prestador = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dadosNFSe.NumeroNFe = retornaNumeroNfse(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            // The fixed municipality code that CancelarResposta writes into CodigoMunicipio.
            dadosNFSe.codigoMunicipio = "3550308";
            dadosNFSe.DataEmissaoNFe = hoje.ToString("yyyy-MM-ddTHH:mm:ss");
        }
        /// <summary>
        /// Copies every field of a reply into the Nota through GravaParametro. Values arrive
        /// already escaped, so the response builders insert them into XML without escaping again.
        /// </summary>
        private static void PopulaDadosNFSe(XmlDocument doc, Nota dadosNFSe)
        {
            // Most lookups pass no parent, so each takes the first element of that name in the
            // whole reply. Fields whose names repeat for prestador and tomador get the first one
            // in document order.
            dadosNFSe.InscricaoPrestador = GravaParametro(doc, "InscricaoPrestador", null);
            dadosNFSe.NumeroNFe = GravaParametro(doc, "NumeroNFe", null);
            dadosNFSe.CodigoVerificacao = GravaParametro(doc, "CodigoVerificacao", null);
            dadosNFSe.DataEmissaoNFe = GravaParametro(doc, "DataEmissaoNFe", null);
            dadosNFSe.DataEmissaoRPS = GravaParametro(doc, "DataEmissaoRPS", null);
            // A date-only value of 10 characters, like yyyy-MM-dd, becomes a datetime by appending
            // "T00:00:00". A missing date becomes just "T00:00:00".
            if(dadosNFSe.DataEmissaoRPS.Length<11) dadosNFSe.DataEmissaoRPS += "T00:00:00";
            dadosNFSe.NumeroLote = GravaParametro(doc, "NumeroLote", null);
            dadosNFSe.SerieRPS = GravaParametro(doc, "SerieRPS", null);
            dadosNFSe.NumeroRPS = GravaParametro(doc, "NumeroRPS", null);
            dadosNFSe.TipoRPS = GravaParametro(doc, "TipoRPS", null);
            // The first CNPJ element in the reply becomes the prestador CNPJ. GravaXML also uses
            // it to look up configuration and to name the saved file.
            dadosNFSe.CNPJ_Prestador = GravaParametro(doc, "CNPJ", null);
            dadosNFSe.RazaoSocialPrestador = GravaParametro(doc, "RazaoSocialPrestador", null);
            // These prestador address fields take the first match in the document, while the
            // tomador address fields below are scoped to EnderecoTomador so they read that block.
            dadosNFSe.TipoLogradouroPrest = GravaParametro(doc, "TipoLogradouro", null);
            dadosNFSe.Logradouro = GravaParametro(doc, "Logradouro", null);
            dadosNFSe.NumeroEndereco = GravaParametro(doc, "NumeroEndereco", null);
            dadosNFSe.Bairro = GravaParametro(doc, "Bairro", null);
            dadosNFSe.Cidade = GravaParametro(doc, "Cidade", null);
            dadosNFSe.UF = GravaParametro(doc, "UF", null);
            dadosNFSe.CEP = GravaParametro(doc, "CEP", null);
            dadosNFSe.EmailPrestador = GravaParametro(doc, "EmailPrestador", null);
            dadosNFSe.StatusNFe = GravaParametro(doc, "StatusNFe", null);
            dadosNFSe.TributacaoNFe = GravaParametro(doc, "TributacaoNFe", null);
            dadosNFSe.OpcaoSimples = GravaParametro(doc, "OpcaoSimples", null);
            dadosNFSe.NumeroGuia = GravaParametro(doc, "NumeroGuia", null);
            dadosNFSe.ValorServicos = GravaParametro(doc, "ValorServicos", null);
            dadosNFSe.CodigoServico = GravaParametro(doc, "CodigoServico", null);
            dadosNFSe.AliquotaServicos = GravaParametro(doc, "AliquotaServicos", null);
            dadosNFSe.ValorISS = GravaParametro(doc, "ValorISS", null);
            dadosNFSe.ValorCredito = GravaParametro(doc, "ValorCredito", null);
            dadosNFSe.ISSRetido = GravaParametro(doc, "ISSRetido", null);
            dadosNFSe.CPFCNPJTomador = GravaParametro(doc, "CPFCNPJTomador", null);
            dadosNFSe.RazaoSocialTomador = GravaParametro(doc, "RazaoSocialTomador", null);
            // Scoped lookups return "" when EnderecoTomador is absent or lacks the child.
            dadosNFSe.TipoLogradouro_Tom = GravaParametro(doc, "TipoLogradouro", "EnderecoTomador");
            dadosNFSe.LogradouroTom = GravaParametro(doc, "Logradouro", "EnderecoTomador");
            dadosNFSe.NumeroEnderecoTom = GravaParametro(doc, "NumeroEndereco", "EnderecoTomador");
            dadosNFSe.ComplementoEnderecoTom = GravaParametro(doc, "ComplementoEndereco", "EnderecoTomador");
            dadosNFSe.BairroTom = GravaParametro(doc, "Bairro", "EnderecoTomador");
            dadosNFSe.CidadeTom = GravaParametro(doc, "Cidade", "EnderecoTomador");
            dadosNFSe.UF_Tom = GravaParametro(doc, "UF", "EnderecoTomador");
            dadosNFSe.CEP_Tom = GravaParametro(doc, "CEP", "EnderecoTomador");
            dadosNFSe.EmailTomador = GravaParametro(doc, "EmailTomador", null);
            dadosNFSe.Discriminacao = GravaParametro(doc, "Discriminacao", null);

        }

        /// <summary>
        /// Renders a successful RPS query as one CompNfse directly inside ConsultarNfseRpsResposta,
        /// without a ListaNfse wrapper.
        /// </summary>
        private string ConsultarNfseRpsResposta(Nota nota)
        {
            string ConsultarNfseRpsResposta = "";
            //Montando resposta
            ConsultarNfseRpsResposta = "<?xml version=\"1.0\"?><ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" "
                + "xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + CompNfse(nota) + "</ConsultarNfseRpsResposta>";

            return ConsultarNfseRpsResposta;
        }

        /// <summary>
        /// Renders the cancel confirmation. The cancellation code is fixed at 2, the CNPJ is always
        /// placed in a Cnpj element, and DataHora holds the time set by
        /// PopulaDadosCancelamentoNFSe.
        /// </summary>
        private string CancelarResposta(Nota nota)
        {
            string CancelarNfseResposta = "";
            //Montando resposta

            CancelarNfseResposta = "<?xml version=\"1.0\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento><NfseCancelamento versao=\"2.00\"><Confirmacao><Pedido><InfPedidoCancelamento>" +
                "<IdentificacaoNfse><Numero>" + nota.NumeroNFe + "</Numero><CpfCnpj><Cnpj>" + nota.CNPJ_Prestador + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + nota.InscricaoPrestador
                + "</InscricaoMunicipal><CodigoMunicipio>" + nota.codigoMunicipio + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido>" +
                "<DataHora>" + nota.DataEmissaoNFe + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";

            return CancelarNfseResposta;
        }

        /// <summary>
        /// Saves a rejected send's lot-query answer under the given key so a later
        /// BeltaroConsultarLoteRps can return it.
        /// </summary>
        private void GravaRetornoConsultarLote(string resposta, string chave)
        {
            // The path is relative to the process working directory, and the "lotes" folder must
            // already exist. An existing file with the same key is overwritten.
            StreamWriter writer = new StreamWriter("lotes\\" + chave);
            writer.WriteLine(resposta);
            writer.Close();
        }

        /// <summary>
        /// Returns the saved answer for "cnpj.protocolo". Any exception, such as a missing file or
        /// folder, yields a Situacao 3 response with code 99 that names the key.
        /// </summary>
        private string LeArquivoConsultarloteRpsResposta(string cnpj, string protocolo)
        {
            string chave = cnpj + "." + protocolo;
            string retorno = "";
            try
            {
                // Only the first line of the file is returned. This matches the single-line
                // answers built in BeltaroEnviarLoteRps.
                StreamReader reader = new StreamReader("lotes\\"+chave);
                retorno = reader.ReadLine();
                reader.Close();
                return retorno;
            }catch
            {
                // This catch swallows every exception, so the caller never sees an I/O error from
                // this method.
                retorno = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo><Mensagem>Arquivo " + chave + " não encontrado na pasta lotes!</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                return retorno;
            }
        }

        /// <summary>
        /// Builds the CompNfse fragment shared by the RPS and range query responses from a filled
        /// Nota. Every CodigoMunicipio element is fixed at 0, and the note's Cidade values are not
        /// used.
        /// </summary>
        private string CompNfse(Nota nota)
        {
            string issRetidoP = "";
            // The reply's ISSRetido text maps "true" in any case to 1; anything else, including
            // empty, maps to 2.
            if (nota.ISSRetido.Equals("True", StringComparison.OrdinalIgnoreCase))
                issRetidoP = "1";
            else
                issRetidoP = "2";

            string mascaraTomador = "";

            // Documents longer than 11 characters are written as Cnpj, others as Cpf. For example,
            // 14 digits give Cnpj, 11 give Cpf, and an empty value gives an empty Cpf element.
            if (nota.CPFCNPJTomador.Length > 11)
                mascaraTomador = "Cnpj";
            else
                mascaraTomador = "Cpf";
            string CompNfseSP;
            // CEPs are right-padded with zeros to 8 characters, for example "12345" becomes
            // "12345000" and an empty value becomes "00000000". Addresses join the street type and
            // name with a space.
            CompNfseSP = "<CompNfse>" +
                "<Nfse versao=\"2.00\">" +
                "<InfNfse>" +
                "<Numero>" + nota.NumeroNFe + "</Numero>" +
                "<CodigoVerificacao>" + nota.CodigoVerificacao + "</CodigoVerificacao>" +
                "<DataEmissao>" + nota.DataEmissaoNFe + "</DataEmissao>" +
                "<ValoresNfse>" +
                "<ValorLiquidoNfse>" + nota.ValorServicos + "</ValorLiquidoNfse>" +
                "</ValoresNfse>" +
                "<EnderecoPrestadorServico>" +
                "<Endereco>" + nota.TipoLogradouroPrest + " " + nota.Logradouro + "</Endereco>" +
                "<Numero>" + nota.NumeroEndereco + "</Numero>" +
                "<Bairro>" + nota.Bairro + "</Bairro>" +
                "<CodigoMunicipio>0</CodigoMunicipio>" +
                "<Uf>" + nota.UF + "</Uf>" +
                "<Cep>" + nota.CEP.PadRight(8, '0') + "</Cep>" +
                "</EnderecoPrestadorServico>" +
                "<OrgaoGerador>" +
                "<CodigoMunicipio>0</CodigoMunicipio>" +
                "<Uf>" + nota.UF + "</Uf>" +
                "</OrgaoGerador>" +
                "<DeclaracaoPrestacaoServico>" +
                    "<InfDeclaracaoPrestacaoServico>" +
                    "<Rps>" +
                    "<IdentificacaoRps>" +
                    "<Numero>" + nota.NumeroRPS + "</Numero>" +
                    "<Serie>" + nota.SerieRPS + "</Serie>" +
                    "<Tipo>1</Tipo>" +
                    "</IdentificacaoRps>" +
                    "<DataEmissao>" + nota.DataEmissaoRPS + "</DataEmissao>" +
                    "<Status>1</Status>" +
                    "</Rps>" +
                    "<Competencia>" + nota.DataEmissaoRPS + "</Competencia>" +
                    "<Servico>" +
                    "<Valores>" +
                    "<ValorServicos>" + nota.ValorServicos + "</ValorServicos>" +
                    "</Valores>" +
                    "<IssRetido>" + issRetidoP + "</IssRetido>" +
                    "<ItemListaServico>" + nota.CodigoServico + "</ItemListaServico>" +
                    "<CodigoCnae>0000000</CodigoCnae>" +
                    "<Discriminacao>" + nota.Discriminacao + "</Discriminacao>" +
                    "<CodigoMunicipio>0</CodigoMunicipio>" +
                    "<CodigoPais>1058</CodigoPais>" +
                    "<ExigibilidadeISS>1</ExigibilidadeISS>" +
                    "</Servico>" +
                    "<Prestador>" +
                    "<CpfCnpj>" +
                    "<Cnpj>" + nota.CNPJ_Prestador + "</Cnpj>" +
                    "</CpfCnpj>" +
                    "<InscricaoMunicipal>" + nota.InscricaoPrestador + "</InscricaoMunicipal>" +
                    "</Prestador>" +
                    "<Tomador>" +
                    "<IdentificacaoTomador>" +
                    "<CpfCnpj><" + mascaraTomador + ">" + nota.CPFCNPJTomador + "</" + mascaraTomador + "></CpfCnpj>" +
                    "</IdentificacaoTomador>" +
                    "<RazaoSocial>" + nota.RazaoSocialTomador + "</RazaoSocial>" +
                    "<Endereco>" +
                    "<Endereco>" + nota.TipoLogradouro_Tom + " " + nota.LogradouroTom + "</Endereco>" +
                    "<Numero>" + nota.NumeroEnderecoTom + "</Numero>" +
                    "<Complemento>" + nota.ComplementoEnderecoTom + "</Complemento>" +
                    "<Bairro>" + nota.BairroTom + "</Bairro>" +
                    "<CodigoMunicipio>0</CodigoMunicipio>" +
                    "<Uf>" + nota.UF_Tom + "</Uf>" +
                    "<Cep>" + nota.CEP_Tom.PadRight(8, '0') + "</Cep>" +
                    "</Endereco>" +
                    "<Contato>";
            // The Email element is written only for a non-blank address, so Contato may be left
            // empty.
            if (nota.EmailTomador != null && nota.EmailTomador.Trim().Length > 0)
                CompNfseSP += "<Email>" + nota.EmailTomador + "</Email>";
            CompNfseSP += "</Contato>" +
                    "</Tomador>" +
                "<OptanteSimplesNacional>2</OptanteSimplesNacional>" +
                "<IncentivoFiscal>2</IncentivoFiscal>" +
                "</InfDeclaracaoPrestacaoServico>" +
                "</DeclaracaoPrestacaoServico>" +
                "</InfNfse>" +
                "</Nfse>" +
                "</CompNfse>";
            return CompNfseSP;
        }

        /// <summary>
        /// Optionally saves the raw service reply to disk. The "GravaXML" and "DiretorioGravaXML"
        /// settings are looked up by the prestador CNPJ read from the reply.
        /// </summary>
        private static void GravaXML(Nota nota, string resposta)
        {
            string gravaxml = FunGenericas.BuscaComplementosConfigurador(nota.CNPJ_Prestador, "GravaXML");
            // The flag is compared after upper-casing, so "s" and "S" both enable saving, and any
            // other value does nothing.
            if (gravaxml.ToUpper().Equals("S"))
            {
                string path = FunGenericas.BuscaComplementosConfigurador(nota.CNPJ_Prestador, "DiretorioGravaXML");
                // The target directory is created if missing, including any missing parents.
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                // The file is named "cnpj.numero.xml", so saving the same note again overwrites
                // the earlier file.
                string nomeArqXMLGerado = nota.CNPJ_Prestador + "." + nota.NumeroNFe + ".xml";
                StreamWriter writer = new StreamWriter(Path.Combine(path, nomeArqXMLGerado));
                writer.WriteLine(resposta);
                writer.Close();
            }
        }
    }
}
