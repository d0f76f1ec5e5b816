/*
 * Custom property definition data service with extra queries by category and for the full set,
 * each delegating to the repository.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using System.Collections.Generic;



using FenleNo.Interfaces;

namespace FenleNo.Core
{
	public class CustomPropertyDefinitionService : DataService<CustomPropertyDefinition>, ICustomPropertyDefinitionService
	{
		/// <summary>
		/// The same repository object given to the base class, kept with its specific type so
		/// category queries can be called without a cast.
		/// </summary>
		private readonly ICustomPropertyDefinitionRepository _customPropertyDefinitionRepository;

		public CustomPropertyDefinitionService(ICustomPropertyDefinitionRepository repository) : base(repository)
		{
			_customPropertyDefinitionRepository = repository;
		}

		public IEnumerable<CustomPropertyDefinition> GetByCategory(Category category)
		{
			return _customPropertyDefinitionRepository.GetByCategory(category);
		}

		public async System.Threading.Tasks.Task<IEnumerable<CustomPropertyDefinition>> GetByCategoryAsync(Category category)
		{
			var list = await _customPropertyDefinitionRepository.GetByCategoryAsync(category);
			return list;
		}

		/// <summary>
		/// Calls the repository's GetAll rather than the base class FindAll.
		/// </summary>
		public IEnumerable<CustomPropertyDefinition> GetAll()
		{
			return _customPropertyDefinitionRepository.GetAll();
		}

		public async System.Threading.Tasks.Task<IEnumerable<CustomPropertyDefinition>> GetAllAsync()
		{
			var list = await _customPropertyDefinitionRepository.GetAllAsync();
			return list;
		}
	}
}
