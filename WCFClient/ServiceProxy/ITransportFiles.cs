namespace WCFClient.ServiceProxy {
    using System;
    
    
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="WCFClient.ServiceProxy.ITransportFiles")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public interface ITransportFiles {
        
        [System.ServiceModel.TransactionFlowAttribute(System.ServiceModel.TransactionFlowOption.Allowed)]
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITransportFiles/GetFile", ReplyAction="http://tempuri.org/ITransportFiles/GetFileResponse")]
        byte[] GetFile(string name);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITransportFiles/PutFile", ReplyAction="http://tempuri.org/ITransportFiles/PutFileResponse")]
        [System.ServiceModel.TransactionFlowAttribute(System.ServiceModel.TransactionFlowOption.Allowed)]
        void PutFile(byte[] data, string name);
    }
}
