/*
 * Calls the SharePoint user profile SOAP service to read the number of profiles and then one
 * profile at a time by index, using document/literal wrapped messages in the service namespace.
 * Each profile comes back as an array of named properties, and each property holds zero or more
 * values. XmlSerializer maps these into the three data classes below.
 */
namespace MiraRio
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    /// <summary>
    /// Client of /_vti_bin/UserProfileService.asmx, written as wsdl.exe writes one, with only the
    /// operations GetLiveInfo calls.
    /// </summary>
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "UserProfileServiceSoap", Namespace = UserProfileService.Ns)]
    public partial class UserProfileService : SoapHttpClientProtocol
    {
        /// <summary>
        /// The binding, the request and response wrappers and the XmlType of every data class all
        /// use this namespace. If they don't match, XmlSerializer skips the returned elements and
        /// leaves the properties null.
        /// </summary>
        internal const string Ns = "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService";

        /// <summary>
        /// Sets no Url, so the caller has to assign Url, and any credentials, before the first
        /// call.
        /// </summary>
        public UserProfileService()
        {
        }

        [SoapDocumentMethod("http://microsoft.com/webservices/SharePointPortalServer/UserProfileService/GetUserProfileByIndex", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public GetUserProfileByIndexResult GetUserProfileByIndex(int index)
        {
            // Invoke serializes index into the wrapped request and posts it with the SOAPAction
            // above. It turns a SOAP fault into a SoapException, and results[0] holds the
            // deserialized return element.
            object[] results = this.Invoke("GetUserProfileByIndex", new object[] { index });
            return ((GetUserProfileByIndexResult)(results[0]));
        }

        [SoapDocumentMethod("http://microsoft.com/webservices/SharePointPortalServer/UserProfileService/GetUserProfileCount", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public long GetUserProfileCount()
        {
            object[] results = this.Invoke("GetUserProfileCount", new object[0]);
            return ((long)(results[0]));
        }
    }

    [Serializable]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = UserProfileService.Ns)]
    public partial class GetUserProfileByIndexResult
    {
        public string NextValue { get; set; }

        [XmlArrayItem(IsNullable = false)]
        public PropertyData[] UserProfile { get; set; }
    }

    [Serializable]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = UserProfileService.Ns)]
    public partial class PropertyData
    {
        public string Name { get; set; }

        [XmlArrayItem(IsNullable = false)]
        public ValueData[] Values { get; set; }
    }

    [Serializable]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = UserProfileService.Ns)]
    public partial class ValueData
    {
        /// <summary>
        /// XmlSerializer gives a typed CLR value when the element carries an xsi:type it knows, and
        /// an XmlNode array otherwise, so readers have to handle both.
        /// </summary>
        public object Value { get; set; }
    }
}
