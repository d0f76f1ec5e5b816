/*
 * Declares two publish service contracts. The narrow one covers the connection only: URL, URL
 * check, connect, version check, configuration and auth cookies. The wider one repeats those
 * members and adds listing projects, models, versions and views, creating projects and models,
 * uploading model versions and categories, and reading synchronization data. Both raise the same
 * three ConnectionEventArgs events, so one handler type serves either contract.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Assemble.Api.Auth;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.EventArgs;
using Assemble.Public.Data.Projects;

namespace Assemble.Api.Publish
{
	/// <summary>
	/// The connection part of the publish service the publishers hold (implemented by DtoPublishService over the WCF
	/// project service).
	/// </summary>
	public interface IAuthenticatedPublishService
	{
		event EventHandler<ConnectionEventArgs> Unauthenticated;
		event EventHandler<ConnectionEventArgs> CannotConnect;
		event EventHandler<ConnectionEventArgs> ServiceVersionMismatch;

		string URL { get; set; }
		bool ValidateUrl();
		/// <summary>
		/// Takes an authenticate flag and a client id; the wider contract keeps this overload
		/// beside a parameterless Connect.
		/// </summary>
		bool Connect(bool authenticate, string clientId);
		VersionCheck CheckVersion(string clientVersion);
		PublisherConfiguration GetConfiguration();
		bool SetAuthCookies(Dictionary<string, string> cookies);
	}

	/// <summary>
	/// The publish service the publishers call through AssemblePublishingClient.PublishRestfulService.
	/// </summary>
	public interface IPublishRestfulService
	{
		event EventHandler<ConnectionEventArgs> Unauthenticated;
		event EventHandler<ConnectionEventArgs> CannotConnect;
		event EventHandler<ConnectionEventArgs> ServiceVersionMismatch;

		string URL { get; set; }
		string UserEmail { get; }
		bool LocatePublishService(string siteName);
		bool ValidateUrl();
		bool Connect(bool authenticate, string clientid);
		bool Connect();
		bool UpdateRequired();
		void AsyncConnect(Action<bool> callback, bool authenticate);
		bool Logout();
		bool GetIsAtOrOverLicense();
		IEnumerable<Project> GetActiveProjects();
		IEnumerable<Model> GetModelsForProject(int projectId);
		IEnumerable<Model> GetAllModelsForProject(int projectId);
		IEnumerable<ModelVersion> GetVersionsForModel(int modelId);
		IEnumerable<ModelView> GetViewsForModel(int modelId);
		/// <summary>
		/// Returns a Guid for the upload, where the calls around it return bool or a nullable id.
		/// </summary>
		Guid UploadModel(ModelVersion modelVersion);
		/// <summary>
		/// The result is int?, so a created id may be absent and callers must check HasValue.
		/// </summary>
		int? CreateNewProject(Project project);
		int? CreateNewModel(Model model);
		/// <summary>
		/// Categories go up one call per category, tagged with a model version id and a sequence
		/// number.
		/// </summary>
		Task<bool> UploadCategoryAsync(CategoryDto category, int modelVersionId, int categorySequenceNum);
		/// <summary>
		/// The stream form takes a name, an end flag, a byte count, the bytes and the same sequence
		/// number, and returns a string.
		/// </summary>
		Task<string> UploadCategoryStreamAsync(string name, bool end, int numBytes, byte[] stream, int categorySequenceNum);
		Task<long> GetCategoryChunkSize();
		Task<bool> CompleteModelProcessingAsync(ModelVersion modelVersion);
		string GetWebApplicationUrl();
		string GetIceLogonUrl();
		VersionCheck CheckVersion(string clientVersion);
		PublisherConfiguration GetConfiguration();
		Task<IEnumerable<UpdateQueryInfoItem>> GetSynchronizationBatchesAsync(UpdateQueryInfo queryInfo);
		Task<UpdateRestDto> GetSynchronizationDataAsync(UpdateQueryInfo queryInfo);
		bool SetCredentials(UserCredential userCredential);
		bool SetAuthCookies(Dictionary<string, string> cookies);
		/// <summary>
		/// Uses the same name-to-value dictionary as SetAuthCookies, so cookies read from one
		/// instance can be handed to another's setter.
		/// </summary>
		Dictionary<string, string> GetAuthCookies();
	}
}
