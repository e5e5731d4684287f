using System.ServiceModel;

namespace WCFService
{
    /// <summary>
    /// Description: This contract exposes two operations that can be used
    /// to: (a) return the contents of a specified file, and, (b) write the
    /// incoming data to a file.
    /// </summary> 
   
    [ServiceContract(SessionMode = SessionMode.Allowed)]
    interface ITransportFiles
    {
        /// <summary>
        /// Callers may flow their own transaction. Without one, TransactionScopeRequired makes the
        /// service create a local transaction instead.
        /// </summary>
        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]       
        byte[] GetFile(string name);

        /// <summary>
        /// A flowed transaction lets the caller's abort roll back the file write.
        /// </summary>
        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]      
        void PutFile(byte[] data, string name);
    }
}
