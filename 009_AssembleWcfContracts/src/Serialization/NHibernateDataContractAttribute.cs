/*
 * Works as a marker attribute that WCF applies as an operation behavior wherever it is placed on a
 * contract operation. Each of its four IOperationBehavior hooks has an empty body, so the
 * operation keeps the validation, dispatch, client and binding settings that WCF built for it.
 */
using System;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Assemble.Wcf.Contracts.Serialization
{
    public class NHibernateDataContractAttribute : Attribute, IOperationBehavior
    {
        public void Validate(OperationDescription operationDescription)
        { }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        { }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        { }

        public void AddBindingParameters(OperationDescription operationDescription,
            BindingParameterCollection bindingParameters)
        { }
    }
}
