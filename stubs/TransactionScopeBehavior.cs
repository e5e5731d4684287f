// Stand-in for the part of the WCF runtime that honours TransactionScopeRequired, which Mono's
// System.ServiceModel ignores. No transaction flows from callers here, so, as for a caller that
// flows none, each such operation runs in a local transaction of its own: committed when the
// operation returns, rolled back when it throws. Registered as a behavior extension in App.config.
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Transactions;

namespace Stubs
{
    public class TransactionScopeElement : BehaviorExtensionElement
    {
        public override Type BehaviorType
        {
            get { return typeof(TransactionScopeBehavior); }
        }

        protected override object CreateBehavior()
        {
            return new TransactionScopeBehavior();
        }
    }

    public class TransactionScopeBehavior : IServiceBehavior
    {
        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                {
                    ServiceEndpoint endpoint = serviceDescription.Endpoints.Find(
                        endpointDispatcher.EndpointAddress.Uri);
                    foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations)
                    {
                        // DispatchOperation.TransactionRequired is not set yet, so the attribute is read.
                        OperationBehaviorAttribute attribute = endpoint.Contract.Operations
                            .Find(operation.Name).Behaviors.Find<OperationBehaviorAttribute>();
                        if (attribute != null && attribute.TransactionScopeRequired)
                        {
                            operation.Invoker = new TransactionScopeInvoker(operation.Invoker);
                        }
                    }
                }
            }
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }

    class TransactionScopeInvoker : IOperationInvoker
    {
        private readonly IOperationInvoker invoker;

        public TransactionScopeInvoker(IOperationInvoker invoker)
        {
            this.invoker = invoker;
        }

        public object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
            {
                object result = invoker.Invoke(instance, inputs, out outputs);
                // The transaction is completed whenever the operation returns, because
                // TransactionAutoComplete is never read. In WCF, setting it to false leaves
                // completion to the operation.
                scope.Complete();
                return result;
            }
        }

        public object[] AllocateInputs()
        {
            return invoker.AllocateInputs();
        }

        public bool IsSynchronous
        {
            get { return invoker.IsSynchronous; }
        }

        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
        {
            return invoker.InvokeBegin(instance, inputs, callback, state);
        }

        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
        {
            return invoker.InvokeEnd(instance, out outputs, result);
        }
    }
}
