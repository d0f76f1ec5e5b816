/*
 * Reads and saves token sets per account; reads default to session type "drive".
 */
namespace Assemble.Data.Interfaces;

public interface IForgeRepository
{
	ForgeTokens GetForgeTokens(int accountId, string sessionType = "drive");

	void SaveForgeTokens(int accountId, ForgeTokens tokens);
}
