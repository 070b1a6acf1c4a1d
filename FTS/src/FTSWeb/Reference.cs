// The SOAP proxy of the FTSWeb web reference, in the form that the framework's web-reference tool
// gives it (document/literal, wrapped), with the operations that FTSClient calls.
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace FTS.FTSWeb
{
    [System.Diagnostics.DebuggerStepThrough()]
    [System.ComponentModel.DesignerCategory("code")]
    [WebServiceBinding(Name = "FTSWebServiceSoap", Namespace = FTSWebService.Namespace)]
    public partial class FTSWebService : SoapHttpClientProtocol
    {
        /// <summary>
        /// XML namespace of the service contract. It prefixes each SOAPAction below and qualifies
        /// the wrapper elements and the two data types at the end, so it has to equal the namespace
        /// the service declares.
        /// </summary>
        public const string Namespace = "http://tempuri.org/";

        /// <summary>
        /// Document/literal, wrapped: the request body is one element named after the operation,
        /// with one child per parameter named exactly as the C# parameter. Renaming UserName or
        /// Password therefore changes what goes on the wire. The same attribute shape repeats on
        /// every operation below.
        /// </summary>
        [SoapDocumentMethod(Namespace + "SetLoginDetails", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void SetLoginDetails(string UserName, string Password)
        {
            // Invoke sends the call synchronously and turns a SOAP fault into a SoapException. A
            // void operation has no result to read, so its result array is dropped.
            this.Invoke("SetLoginDetails", new object[] { UserName, Password });
        }

        [SoapDocumentMethod(Namespace + "EnumNodes", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public FTSNodeEnumResponse EnumNodes(string parentNode, int maxRes, string marker)
        {
            // Invoke's array holds the return value first, then any ref or out values, so only
            // index 0 exists here. The example starts with a null marker and passes each page's
            // NextMarker back as marker.
            return (FTSNodeEnumResponse)this.Invoke("EnumNodes", new object[] { parentNode, maxRes, marker })[0];
        }

        [SoapDocumentMethod(Namespace + "GetNode", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public FTSNode GetNode(string nodePath)
        {
            return (FTSNode)this.Invoke("GetNode", new object[] { nodePath })[0];
        }

        [SoapDocumentMethod(Namespace + "GetNodeById", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public FTSNode GetNodeById(int id)
        {
            return (FTSNode)this.Invoke("GetNodeById", new object[] { id })[0];
        }

        [SoapDocumentMethod(Namespace + "CreateContainerNode", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool CreateContainerNode(string nodePath)
        {
            return (bool)this.Invoke("CreateContainerNode", new object[] { nodePath })[0];
        }

        [SoapDocumentMethod(Namespace + "DeleteNode", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool DeleteNode(string nodePath)
        {
            return (bool)this.Invoke("DeleteNode", new object[] { nodePath })[0];
        }

        [SoapDocumentMethod(Namespace + "RenameNode", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool RenameNode(string nodePath, string newName)
        {
            return (bool)this.Invoke("RenameNode", new object[] { nodePath, newName })[0];
        }

        [SoapDocumentMethod(Namespace + "StartUploadFile", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string StartUploadFile(ref string nodePath, string fileName, string xmlParams)
        {
            object[] results = this.Invoke("StartUploadFile", new object[] { nodePath, fileName, xmlParams });
            // results[0] is the return value and results[1] is the ref parameter as the service
            // sent it back, so the caller's path is overwritten. The example passes the folder
            // /Example and afterwards uses the overwritten value as the new file's path.
            nodePath = (string)results[1];
            return (string)results[0];
        }

        [SoapDocumentMethod(Namespace + "UpdateUploadFileSettings", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string UpdateUploadFileSettings(string nodePath)
        {
            return (string)this.Invoke("UpdateUploadFileSettings", new object[] { nodePath })[0];
        }

        [SoapDocumentMethod(Namespace + "CompleteUploadFile", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int CompleteUploadFile(string nodePath)
        {
            return (int)this.Invoke("CompleteUploadFile", new object[] { nodePath })[0];
        }

        [SoapDocumentMethod(Namespace + "CancelUploadFile", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int CancelUploadFile(string nodePath)
        {
            return (int)this.Invoke("CancelUploadFile", new object[] { nodePath })[0];
        }

        [SoapDocumentMethod(Namespace + "GetURLDownload", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string GetURLDownload(string nodePath)
        {
            return (string)this.Invoke("GetURLDownload", new object[] { nodePath })[0];
        }

        [SoapDocumentMethod(Namespace + "GetURLUpload", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string GetURLUpload(string nodePath)
        {
            // The example PUTs the body to this URL and then calls NotifyUploadByURLComplete with
            // the same nodePath.
            return (string)this.Invoke("GetURLUpload", new object[] { nodePath })[0];
        }

        [SoapDocumentMethod(Namespace + "NotifyUploadByURLComplete", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void NotifyUploadByURLComplete(string nodePath)
        {
            this.Invoke("NotifyUploadByURLComplete", new object[] { nodePath });
        }

        [SoapDocumentMethod(Namespace + "NotifyUploadByURLCancel", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void NotifyUploadByURLCancel(string nodePath)
        {
            this.Invoke("NotifyUploadByURLCancel", new object[] { nodePath });
        }
    }

    [XmlType(Namespace = FTSWebService.Namespace)]
    public partial class FTSNode
    {
        /// <summary>
        /// There are no XmlElement attributes, so XmlSerializer maps each public property to a
        /// child element of the same name in the service namespace. These names and types are the
        /// wire format, and an element missing from a response leaves its property at the default.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public bool IsContainer { get; set; }
    }

    [XmlType(Namespace = FTSWebService.Namespace)]
    public partial class FTSNodeEnumResponse
    {
        /// <summary>
        /// Serialized as a Nodes element with one FTSNode child per item. A null or empty
        /// NextMarker ends the example's paging loop.
        /// </summary>
        public FTSNode[] Nodes { get; set; }
        public string NextMarker { get; set; }
    }
}
