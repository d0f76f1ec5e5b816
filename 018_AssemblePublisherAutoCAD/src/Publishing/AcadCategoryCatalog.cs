/*
 * Keeps one AcadCategory per name, so objects with the same category name share a single instance.
 * The public overload asks a category creator whether it handles an object and which name to use,
 * then resolves that name through the internal lookup.
 */
using Assemble.Publisher.AutoCAD.Wrappers;
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.AutoCAD.Wrappers.CategoryCreation;

namespace Assemble.Publisher.AutoCAD.Publishing
{
	public class AcadCategoryCatalog
	{
		#region Private Fields

		private readonly Dictionary<string, AcadCategory> _categories = new Dictionary<string, AcadCategory>();

		#endregion

		#region Public Properties

		public IEnumerable<ICategory> Categories => _categories.Values;

		public int Count => _categories.Count;

		#endregion

		#region Public Methods

		/// <summary>
		/// Returns false only when the creator rejects the object. A true result with a null
		/// category means the creator accepted the object but gave no name.
		/// </summary>
		public bool GetOrCreateCategory(DBObject dbObject, ICategoryCreator categoryFactory, out AcadCategory category)
		{
			category = null;
			if (!categoryFactory.CanCreate(dbObject))
			{
				return false;
			}

			var categoryName = categoryFactory.GetCategoryName(dbObject);
			if (categoryName != null)
			{
				category = GetOrCreateCategory(categoryName);
			}

			return true;
		}

		internal AcadCategory GetOrCreateCategory(string categoryName)
		{
			_categories.TryGetValue(categoryName, out var category);

			if (category == null)
			{
				category = new AcadCategory(categoryName);
				_categories[category.Name] = category;
			}

			return category;
		}

		public void Clear()
		{
			_categories.Clear();
		}

		#endregion
	}
}
