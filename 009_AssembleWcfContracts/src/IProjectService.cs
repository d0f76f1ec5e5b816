/*
 * Defines the WCF operations a client uses to connect, list projects, models, versions and views,
 * create and upload models and categories, and fetch configuration and synchronization data. Most
 * request arguments are wrapped in DtoStream<T>. Operations that return domain entities carry
 * NHibernateDataContract, which attaches that operation behavior to them.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using Assemble.Domain.Entities;
using Assemble.Dto.Contracts;
using Assemble.Wcf.Contracts.Serialization;

namespace Assemble.Wcf.Contracts
{
    [ServiceContract]
    public interface IProjectService
    {
        [OperationContract]
        bool Connect(DtoStream<bool> authenticate);

        [OperationContract]
        bool GetIsAtOrOverLicense();

        [OperationContract]
        [NHibernateDataContract]
        IEnumerable<Project> GetActiveProjects(DtoStream<string> email);

        [OperationContract]
        [NHibernateDataContract]
        IEnumerable<Assemble.Domain.Entities.Model> GetModelsForProject(DtoStream<int> projectId);

        [OperationContract]
        [NHibernateDataContract]
        IEnumerable<Assemble.Domain.Entities.Model> GetAllModelsForProject(DtoStream<int> projectId);

        [OperationContract]
        [NHibernateDataContract]
        IEnumerable<Assemble.Domain.Entities.ModelVersion> GetVersionsForModel(DtoStream<int> modelId);

        [OperationContract]
        [NHibernateDataContract]
        IEnumerable<TakeoffView> GetViewsForModel(DtoStream<int> modelId);

        [OperationContract]
        Guid UploadModel(DtoStream<ModelVersionDto> modelVersion);

        [OperationContract]
        int? CreateNewProject(DtoStream<Assemble.Domain.Entities.Project> project);

        [OperationContract]
        int? CreateNewModel(DtoStream<Assemble.Domain.Entities.Model> model);

        /// <summary>
        /// Returning Task makes WCF treat these operations as task-based asynchronous operations on
        /// both client and service.
        /// </summary>
        [OperationContract]
        Task<bool> UploadCategoryAsync(CategoryDtoStream dto, int categorySequenceNum);

        /// <summary>
        /// Each call passes a name, an end flag, a byte count and a byte array together with the
        /// category sequence number.
        /// </summary>
        [OperationContract]
        Task<string> UploadCategoryStreamAsync(string name, bool end, int numBytes, byte[] stream, int categorySequenceNum);

        [OperationContract]
        string GetWebApplicationUrl();

        [OperationContract]
        string GetIceLogonUrl();

        /// <summary>
        /// The declared fault lets the service send EmptyModelVersionFault as a typed SOAP fault,
        /// which clients receive as FaultException&lt;EmptyModelVersionFault&gt;.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(EmptyModelVersionFault))]
        Task<bool> CompleteModelProcessingAsync (DtoStream<ModelVersionDto> modelVersion);

        [OperationContract]
        VersionCheck CheckVersion(string clientVersion);

        [OperationContract]
        [NHibernateDataContract]
        PublisherConfiguration GetConfiguration();

        [OperationContract]
        [NHibernateDataContract]
        IEnumerable<UpdateQueryInfoItem> GetSynchronizationBatches(DtoStream<UpdateQueryInfo> queryInfo);

        [OperationContract]
        [NHibernateDataContract]
        UpdateDto GetSynchronizationData(DtoStream<UpdateQueryInfo> queryInfo);

        [OperationContract]
        [NHibernateDataContract]
        Task<UpdateDto> GetSyncUpdatesAsync(DtoStream<UpdateQueryInfo> queryInfo);
    }
}
