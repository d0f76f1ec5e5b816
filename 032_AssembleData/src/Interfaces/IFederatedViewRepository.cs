using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Assemble.Domain.Entities;
using Assemble.Domain.BusinessObjects;

namespace Assemble.Data.Interfaces;

/// <summary>
/// Saved views per project, with tokens that let others open a shared copy.
/// </summary>
public interface IFederatedViewRepository
{
	FederatedView GetView(int id);

	Task<FederatedView> GetViewAsync(int id);

	IEnumerable<FederatedView> GetProjectViews(int projectId);

	Task<IEnumerable<FederatedView>> GetProjectViewsAsync(int projectId);

	/// <summary>
	/// Subset of the project's views that may be shared.
	/// </summary>
	IEnumerable<FederatedView> GetProjectShareableViews(int projectId);

	Task<IEnumerable<FederatedView>> GetProjectShareableViewsAsync(int projectId);

	/// <summary>
	/// Creates one shared view per id; clientId is optional.
	/// </summary>
	IEnumerable<SharedView> CreateSharedViews(User user, int projectId, IEnumerable<int> viewIds, string clientId = null);

	Task<IEnumerable<SharedView>> CreateSharedViewsAsync(User user, int projectId, IEnumerable<int> viewIds, string clientId = null);

	FederatedView Create(FederatedView view);

	Task<FederatedView> CreateAsync(FederatedView view);

	void Update(FederatedView view);

	Task UpdateAsync(FederatedView view);

	void Delete(FederatedView view);

	void Delete(int id);

	Task DeleteAsync(int id);

	/// <summary>
	/// Converts a takeoff view into a stored federated view.
	/// </summary>
	FederatedView Import(TakeoffView takeoffView);

	Task<FederatedView> ImportAsync(TakeoffView takeoffView);

	/// <summary>
	/// Returns filters for each pairing of the given views and versions.
	/// </summary>
	IEnumerable<ViewVersionFilterGroup> GetVersionFilters(IEnumerable<int> viewIds, IEnumerable<int> versionIds);

	/// <summary>
	/// Adds filters to a view that should limit result set to those captured by an Insight view. This should only be passed a takeoff view (i.e. with model version info).
	/// </summary>
	/// <param name="view">FederatedView that will be updated with the right filters</param>
	/// <returns>FederatedView with filters of the corresponding Insight view</returns>
	FederatedView GetInsightView(FederatedView view);

	/// <summary>
	/// The policy is a plain integer; the settings choose which components are visible.
	/// </summary>
	void SetSharing(int id, int sharingPolicy, FederatedView.ComponentsVisible sharingSettings);

	Task SetSharingAsync(int id, int sharingPolicy, FederatedView.ComponentsVisible sharingSettings);

	/// <summary>
	/// Shared views are looked up by token, not view id.
	/// </summary>
	SharedView GetSharedView(Guid token);

	Task<SharedView> GetSharedViewAsync(Guid token);

	IEnumerable<Guid> GetSharedViewTokens(int id);

	Task<IEnumerable<Guid>> GetSharedViewTokensAsync(int id);
}
