namespace WCFClient.ServiceProxy {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public class TransportFilesClient : System.ServiceModel.ClientBase<WCFClient.ServiceProxy.ITransportFiles>, WCFClient.ServiceProxy.ITransportFiles {
        
        public TransportFilesClient() {
        }
        
        public TransportFilesClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public TransportFilesClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public TransportFilesClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public TransportFilesClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public byte[] GetFile(string name) {
            return base.Channel.GetFile(name);
        }
        
        public void PutFile(byte[] data, string name) {
            base.Channel.PutFile(data, name);
        }
    }
}
