namespace ECatch.Communication.BO
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="VesselRequest", Namespace="http://schemas.datacontract.org/2004/07/ECatch.Communication.BO")]
    public partial class VesselRequest : System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string emailSubjectField;
        
        private string requestContentField;
        
        private string requestIDField;
        
        private string vesselIDField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string EmailSubject
        {
            get
            {
                return this.emailSubjectField;
            }
            set
            {
                this.emailSubjectField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RequestContent
        {
            get
            {
                return this.requestContentField;
            }
            set
            {
                this.requestContentField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RequestID
        {
            get
            {
                return this.requestIDField;
            }
            set
            {
                this.requestIDField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string VesselID
        {
            get
            {
                return this.vesselIDField;
            }
            set
            {
                this.vesselIDField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="AuthorityResponse", Namespace="http://schemas.datacontract.org/2004/07/ECatch.Communication.BO")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class AuthorityResponse : System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string errorField;
        
        private string responseContentField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Error
        {
            get
            {
                return this.errorField;
            }
            set
            {
                this.errorField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ResponseContent
        {
            get
            {
                return this.responseContentField;
            }
            set
            {
                this.responseContentField = value;
            }
        }
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(Namespace="http://commservice.e-catch.eu/", ConfigurationName="IeCatchCommService")]
public interface IeCatchCommService
{
    [System.ServiceModel.OperationContractAttribute(Action="http://commservice.e-catch.eu/IeCatchCommService/SendRequest", ReplyAction="http://commservice.e-catch.eu/IeCatchCommService/SendRequestResponse")]
    string SendRequest(ECatch.Communication.BO.VesselRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://commservice.e-catch.eu/IeCatchCommService/GetResponse", ReplyAction="http://commservice.e-catch.eu/IeCatchCommService/GetResponseResponse")]
    ECatch.Communication.BO.AuthorityResponse[] GetResponse(string vesselID);
}

[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
public partial class IeCatchCommServiceClient : System.ServiceModel.ClientBase<IeCatchCommService>, IeCatchCommService {
    
    public IeCatchCommServiceClient() {
    }
    
    public IeCatchCommServiceClient(string endpointConfigurationName) : 
            base(endpointConfigurationName) {
    }
    
    public IeCatchCommServiceClient(string endpointConfigurationName, string remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public IeCatchCommServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public IeCatchCommServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress) {
    }
    
    public string SendRequest(ECatch.Communication.BO.VesselRequest request) {
        return base.Channel.SendRequest(request);
    }
    
    public ECatch.Communication.BO.AuthorityResponse[] GetResponse(string vesselID) {
        return base.Channel.GetResponse(vesselID);
    }
}
