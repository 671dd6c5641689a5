// Stand-in for the city of São Paulo's NFS-e web service (lotenfe.asmx): a small HTTP server that answers the
// four SOAP operations that the plug-in calls (EnvioLoteRPS, ConsultaLote, ConsultaNFe, CancelamentoNFe),
// checks each message's XML signature and keeps its notes in memory for the life of the process.
// It keeps no register of providers (name, address): a note carries what its RPS carried.
// Error codes other than 1107 are this stand-in's own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
namespace servidor_saopaulo
{
    public class ServidorSaoPaulo
    {
        private const string NAMESPACE = "http://www.prefeitura.sp.gov.br/nfe";
        private readonly HttpListener ouvinte = new HttpListener();
        private readonly XmlDocument banco = new XmlDocument();
        private readonly List<XmlElement> notas = new List<XmlElement>();
        private int ultimoLote = 0;
        // A ultima MensagemXML recebida, como chegou.
        public string UltimaMensagem = "";

        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8080/ws/";
            new ServidorSaoPaulo().Inicia(prefixo);
            Console.WriteLine("Servidor de São Paulo (substituto) em " + prefixo + "lotenfe.asmx");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Inicia(string prefixo)
        {
            ouvinte.Prefixes.Add(prefixo);
            ouvinte.Start();
            Thread atendimento = new Thread(Atende);
            atendimento.IsBackground = true;
            atendimento.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        private void Atende()
        {
            while (ouvinte.IsListening)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = ouvinte.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                HttpListenerResponse resposta = contexto.Response;
                string corpo;
                try
                {
                    XmlDocument envelope = new XmlDocument();
                    envelope.Load(contexto.Request.InputStream);
                    XmlElement pedido = (XmlElement)envelope.SelectSingleNode("/*[local-name()='Envelope']/*[local-name()='Body']/*");
                    string operacao = pedido.LocalName.Replace("Request", "");
                    string retorno = null;
                    // The city's asmx also answers a GET with the query WSDL by returning its
                    // service description, while this stub turns every non-POST request, or any
                    // path not ending in lotenfe.asmx, into a fault.
                    if (contexto.Request.HttpMethod == "POST" && contexto.Request.Url.AbsolutePath.EndsWith("/lotenfe.asmx"))
                        retorno = Processa(operacao, pedido["MensagemXML", NAMESPACE].InnerText);
                    if (retorno == null)
                        throw new Exception("Operação desconhecida: " + contexto.Request.Url.AbsolutePath + " " + operacao);
                    corpo = "<" + operacao + "Response xmlns=\"" + NAMESPACE + "\"><RetornoXML>" + SecurityElement.Escape(retorno) + "</RetornoXML></" + operacao + "Response>";
                }
                catch (Exception erro)
                {
                    resposta.StatusCode = 500;
                    corpo = "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + SecurityElement.Escape(erro.Message) + "</faultstring></soap:Fault>";
                }
                byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                    + corpo + "</soap:Body></soap:Envelope>");
                resposta.ContentType = "text/xml; charset=utf-8";
                resposta.OutputStream.Write(bytes, 0, bytes.Length);
                resposta.Close();
            }
        }

        private string Processa(string operacao, string mensagem)
        {
            string raiz;
            // The city's service also offers other operations, such as EnvioRPS,
            // TesteEnvioLoteRPS, ConsultaNFeEmitidas, ConsultaNFeRecebidas,
            // ConsultaInformacoesLote and ConsultaCNPJ. This stub answers only these four, and any
            // other operation gets a fault through the null it returns.
            if (operacao == "EnvioLoteRPS")
                raiz = "RetornoEnvioLoteRPS";
            else if (operacao == "CancelamentoNFe")
                raiz = "RetornoCancelamentoNFe";
            else if (operacao == "ConsultaLote" || operacao == "ConsultaNFe")
                raiz = "RetornoConsulta";
            else
                return null;
            UltimaMensagem = mensagem;
            XmlDocument pedido = new XmlDocument();
            pedido.LoadXml(mensagem);
            bool sucesso = true;
            string informacoes = "", mensagens = "", corpo = "";
            XmlElement nota = null;
            if (!AssinaturaValida(pedido))
            {
                sucesso = false;
                mensagens = Mensagem("Erro", 1001, "Assinatura digital do pedido ausente ou inválida.");
            }
            else if (operacao == "EnvioLoteRPS")
            {
                XmlNodeList listaRps = pedido.GetElementsByTagName("RPS");
                foreach (XmlElement rps in listaRps)
                {
                    if (BuscaRps(rps["ChaveRPS"]) != null)
                        mensagens += Mensagem("Erro", 1004, "RPS série " + rps["ChaveRPS"]["SerieRPS"].InnerText + ", número " + rps["ChaveRPS"]["NumeroRPS"].InnerText + " já convertido em NFe.");
                }
                if (mensagens != "")
                {
                    sucesso = false;
                }
                else
                {
                    int numeroLote = ++ultimoLote;
                    string cnpj = pedido.GetElementsByTagName("CNPJ")[0].InnerText;
                    string agora = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    decimal total = 0;
                    foreach (XmlElement rps in listaRps)
                    {
                        nota = NovaNota(rps, cnpj, numeroLote, agora);
                        total += Valor(rps, "ValorServicos");
                        corpo += "<ChaveNFeRPS>" + nota["ChaveNFe"].OuterXml + nota["ChaveRPS"].OuterXml + "</ChaveNFeRPS>";
                    }
                    informacoes = "<InformacoesLote><NumeroLote>" + numeroLote + "</NumeroLote><CPFCNPJRemetente><CNPJ>" + cnpj + "</CNPJ></CPFCNPJRemetente><DataEnvioLote>" + agora
                        + "</DataEnvioLote><QtdNotasProcessadas>" + listaRps.Count + "</QtdNotasProcessadas><ValorTotalServicos>" + total.ToString(CultureInfo.InvariantCulture)
                        + "</ValorTotalServicos></InformacoesLote>";
                }
            }
            else if (operacao == "ConsultaLote")
            {
                string numeroLote = Numero(pedido.GetElementsByTagName("NumeroLote")[0].InnerText);
                foreach (XmlElement doLote in notas.FindAll(n => n["NumeroLote"].InnerText == numeroLote))
                    corpo += doLote.OuterXml;
                if (corpo == "")
                {
                    sucesso = false;
                    mensagens = Mensagem("Erro", 1107, "Lote " + numeroLote + " não encontrado.");
                }
            }
            else
            {
                XmlElement detalhe = (XmlElement)pedido.GetElementsByTagName("Detalhe")[0];
                if (detalhe["ChaveNFe"] != null)
                    nota = notas.Find(n => Iguais(n["ChaveNFe"], detalhe["ChaveNFe"], "InscricaoPrestador", "NumeroNFe"));
                else
                    nota = BuscaRps(detalhe["ChaveRPS"]);
                if (nota == null)
                {
                    mensagens = Mensagem("Alerta", 1002, "NFe não encontrada.");
                }
                else if (operacao == "ConsultaNFe")
                {
                    corpo = nota.OuterXml;
                }
                else if (nota["StatusNFe"].InnerText == "C")
                {
                    sucesso = false;
                    mensagens = Mensagem("Erro", 1003, "NFe " + nota["ChaveNFe"]["NumeroNFe"].InnerText + " já cancelada.");
                }
                else
                {
                    nota["StatusNFe"].InnerText = "C";
                }
            }
            return "<p1:" + raiz + " xmlns:p1=\"" + NAMESPACE + "\"><Cabecalho Versao=\"1\"><Sucesso>" + (sucesso ? "true" : "false") + "</Sucesso>" + informacoes + "</Cabecalho>"
                + mensagens + corpo + "</p1:" + raiz + ">";
        }

        private XmlElement NovaNota(XmlElement rps, string cnpj, int numeroLote, string agora)
        {
            string inscricao = rps["ChaveRPS"]["InscricaoPrestador"].InnerText;
            string numeroNFe = (notas.Count + 1).ToString();
            decimal valorISS = Math.Round((Valor(rps, "ValorServicos") - Valor(rps, "ValorDeducoes")) * Valor(rps, "AliquotaServicos"), 2);
            string codigoVerificacao;
            using (SHA1 sha = SHA1.Create())
                codigoVerificacao = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(inscricao + numeroNFe + cnpj + rps["ValorServicos"].InnerText + agora))).Replace("-", "").Substring(0, 8);
            XmlElement nota = banco.CreateElement("NFe");
            nota.InnerXml = "<ChaveNFe><InscricaoPrestador>" + inscricao + "</InscricaoPrestador><NumeroNFe>" + numeroNFe + "</NumeroNFe><CodigoVerificacao>" + codigoVerificacao
                + "</CodigoVerificacao></ChaveNFe><DataEmissaoNFe>" + agora + "</DataEmissaoNFe><NumeroLote>" + numeroLote + "</NumeroLote>"
                + Copia(rps, "ChaveRPS") + Copia(rps, "TipoRPS") + "<DataEmissaoRPS>" + rps["DataEmissao"].InnerText + "</DataEmissaoRPS>"
                + "<CPFCNPJPrestador><CNPJ>" + cnpj + "</CNPJ></CPFCNPJPrestador><StatusNFe>N</StatusNFe><TributacaoNFe>" + rps["TributacaoRPS"].InnerText + "</TributacaoNFe>"
                + Copia(rps, "ValorServicos") + Copia(rps, "ValorDeducoes") + Copia(rps, "CodigoServico") + Copia(rps, "AliquotaServicos")
                + "<ValorISS>" + valorISS.ToString(CultureInfo.InvariantCulture) + "</ValorISS>" + Copia(rps, "ISSRetido") + Copia(rps, "CPFCNPJTomador")
                + Copia(rps, "RazaoSocialTomador") + Copia(rps, "EnderecoTomador") + Copia(rps, "EmailTomador") + Copia(rps, "Discriminacao");
            notas.Add(nota);
            return nota;
        }

        private XmlElement BuscaRps(XmlElement chaveRPS)
        {
            return notas.Find(n => Iguais(n["ChaveRPS"], chaveRPS, "InscricaoPrestador", "SerieRPS", "NumeroRPS"));
        }

        private static bool AssinaturaValida(XmlDocument pedido)
        {
            XmlNodeList assinaturas = pedido.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (assinaturas.Count != 1)
                return false;
            SignedXml signedXml = new SignedXml(pedido);
            signedXml.LoadXml((XmlElement)assinaturas[0]);
            try
            {
                return signedXml.CheckSignature();
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        private static bool Iguais(XmlElement chave, XmlElement outra, params string[] campos)
        {
            foreach (string campo in campos)
            {
                if (Numero(chave[campo].InnerText) != Numero(outra[campo].InnerText))
                    return false;
            }
            return true;
        }

        private static string Numero(string texto)
        {
            return texto.Trim().TrimStart('0');
        }

        private static string Copia(XmlElement rps, string nome)
        {
            return rps[nome] == null ? "" : rps[nome].OuterXml;
        }

        private static decimal Valor(XmlElement rps, string nome)
        {
            return rps[nome] == null ? 0 : decimal.Parse(rps[nome].InnerText, CultureInfo.InvariantCulture);
        }

        private static string Mensagem(string tipo, int codigo, string descricao)
        {
            return "<" + tipo + "><Codigo>" + codigo + "</Codigo><Descricao>" + SecurityElement.Escape(descricao) + "</Descricao></" + tipo + ">";
        }
    }
}
