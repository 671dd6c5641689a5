/*
 * SOAP 1.1 client for the city of São Paulo's NFS-e batch service, built on
 * SoapHttpClientProtocol. Each of the four methods wraps the schema version and the message XML,
 * passed as a string, into an Request element in the city namespace. It posts that element with a
 * SOAPAction made of ACAO plus the lower-camel operation name, then returns the text of RetornoXML
 * from the matching Response element. Setting Url before a call sends it to another endpoint, such
 * as the test server.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
namespace proxy_saopaulo
{
    [WebServiceBinding(Name = "LoteNFeSoap", Namespace = NAMESPACE)]
    public class LoteNFe : SoapHttpClientProtocol
    {
        private const string NAMESPACE = "http://www.prefeitura.sp.gov.br/nfe";
        private const string ACAO = "http://www.prefeitura.sp.gov.br/nfe/ws/";

        public LoteNFe()
        {
            Url = "https://nfe.prefeitura.sp.gov.br/ws/lotenfe.asmx";
        }

        /// <summary>
        /// With Literal and Wrapped, the body becomes EnvioLoteRPSRequest holding VersaoSchema and
        /// MensagemXML elements. Because MensagemXML is a string, the message XML travels escaped
        /// as text, and the receiver must read its InnerText and parse it again.
        /// </summary>
        [SoapDocumentMethod(ACAO + "envioLoteRPS", RequestElementName = "EnvioLoteRPSRequest", RequestNamespace = NAMESPACE, ResponseElementName = "EnvioLoteRPSResponse", ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("RetornoXML")]
        public string EnvioLoteRPS(int VersaoSchema, string MensagemXML)
        {
            // Invoke finds this method's attributes by the name given. Index 0 of its result is
            // the return value, and a SOAP fault from the server is thrown as SoapException
            // instead of being returned.
            return (string)Invoke("EnvioLoteRPS", new object[] { VersaoSchema, MensagemXML })[0];
        }

        [SoapDocumentMethod(ACAO + "consultaLote", RequestElementName = "ConsultaLoteRequest", RequestNamespace = NAMESPACE, ResponseElementName = "ConsultaLoteResponse", ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("RetornoXML")]
        public string ConsultaLote(int VersaoSchema, string MensagemXML)
        {
            return (string)Invoke("ConsultaLote", new object[] { VersaoSchema, MensagemXML })[0];
        }

        [SoapDocumentMethod(ACAO + "consultaNFe", RequestElementName = "ConsultaNFeRequest", RequestNamespace = NAMESPACE, ResponseElementName = "ConsultaNFeResponse", ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("RetornoXML")]
        public string ConsultaNFe(int VersaoSchema, string MensagemXML)
        {
            return (string)Invoke("ConsultaNFe", new object[] { VersaoSchema, MensagemXML })[0];
        }

        [SoapDocumentMethod(ACAO + "cancelamentoNFe", RequestElementName = "CancelamentoNFeRequest", RequestNamespace = NAMESPACE, ResponseElementName = "CancelamentoNFeResponse", ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("RetornoXML")]
        public string CancelamentoNFe(int VersaoSchema, string MensagemXML)
        {
            return (string)Invoke("CancelamentoNFe", new object[] { VersaoSchema, MensagemXML })[0];
        }
    }
}
