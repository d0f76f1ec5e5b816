/*
 * Generic contract for storing a DepotedItem with an optional typed payload and optional typed
 * additional data. Either part can then be read back by numeric id or by string ticket. Both type
 * parameters are constrained to classes, which is what permits null as their default arguments in
 * Save.
 */
using System.Threading;
using System.Threading.Tasks;
using Assemble.Domain.BusinessObjects;
using Assemble.Data.Repositories;

namespace Assemble.Data.Interfaces;

public interface IDepotRepository<TDepotPayload, TDepotAdditionalData>
	where TDepotPayload : class
	where TDepotAdditionalData : class
{
	/// <summary>
	/// Payload and additional default to null, so an item can be saved with neither part.
	/// </summary>
	DepotedItem Save(DepotedItem import, TDepotPayload payload = null, TDepotAdditionalData additional = null);

	Task<DepotedItem> SaveAsync(DepotedItem import, TDepotPayload payload = null, TDepotAdditionalData additional = null);

	TDepotAdditionalData GetAdditionalData(int id);

	Task<TDepotAdditionalData> GetAdditionalDataAsync(int id);

	TDepotPayload GetPayload(int id);

	Task<TDepotPayload> GetPayloadAsync(int id);

	TDepotAdditionalData GetAdditionalData(string ticket);

	Task<TDepotAdditionalData> GetAdditionalDataAsync(string ticket);

	TDepotPayload GetPayload(string ticket);

	Task<TDepotPayload> GetPayloadAsync(string ticket);

	/// <summary>
	/// Returns the item, payload and additional data together in one result. This combined read is
	/// keyed by ticket only, with no id-based form.
	/// </summary>
	DepotedItemWithData<TDepotPayload, TDepotAdditionalData> GetItemWithData(string ticket);

	Task<DepotedItemWithData<TDepotPayload, TDepotAdditionalData>> GetItemWithDataAsync(string ticket, CancellationToken cancellationToken = default);
}
