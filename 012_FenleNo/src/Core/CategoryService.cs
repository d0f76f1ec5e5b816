/*
 * Category data service that adds case-insensitive name lookups on top of the shared data
 * operations.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using FenleNo.Interfaces;

namespace FenleNo.Core
{
    public class CategoryService : DataService<Category>, ICategoryService
    {
        public CategoryService(ICategoryRepository repository) : base(repository)
        {
        }

        public Category FindByName(string name)
        {
            // Both names are lower-cased with invariant culture, so 'Tools' matches 'tools'.
            return Repository.Find(category => category.Name.ToLowerInvariant() == name.ToLowerInvariant());
        }

        public System.Threading.Tasks.Task<Category> FindByNameAsync(string name, System.Threading.CancellationToken cancellationToken = default)
        {
            // Asynchronous form of the same case-insensitive match.
            return Repository.FindAsync(category => category.Name.ToLowerInvariant() == name.ToLowerInvariant());
        }
    }
}
