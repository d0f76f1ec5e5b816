using System.Collections.Generic;
using System.Linq;
using Assemble.Wcf.Contracts;
using Assemble.Wcf.Contracts.Interfaces;

namespace Assemble.Publisher.Navisworks.Document
{
	/// <summary>
	/// Class NavisworksCategory.
	/// </summary>
	/// <seealso cref="Assemble.Wcf.Contracts.Interfaces.ICategory" />
	internal class NavisworksCategory : ICategory, IConfigurable
	{
		private readonly List<IObject> _assembleObjects = new List<IObject>();

		/// <summary>
		/// Initializes a new instance of the <see cref="NavisworksCategory"/> class.
		/// </summary>
		/// <param name="categoryName">Name of the category.</param>
		public NavisworksCategory(string categoryName)
		{
			Name = categoryName;
		}

		/// <summary>
		/// Gets the identifier.
		/// </summary>
		/// <value>The identifier.</value>
		public int Id { get { return 0; } }

		/// <summary>
		/// Gets the name.
		/// </summary>
		/// <value>The name.</value>
		public string Name { get; }

		/// <summary>
		/// Gets a value indicating whether this instance is hidden.
		/// </summary>
		/// <value><c>true</c> if this instance is hidden; otherwise, <c>false</c>.</value>
		public bool IsHidden { get { return false; } }

		/// <summary>
		/// Adds the assemble object.
		/// </summary>
		/// <param name="assembleObject">The assemble object.</param>
		public void AddAssembleObject(IObject assembleObject)
		{
			_assembleObjects.Add(assembleObject);
		}

		/// <summary>
		/// Gets or sets a value indicating whether [nested instances].
		/// </summary>
		/// <value><c>true</c> if [nested instances]; otherwise, <c>false</c>.</value>
		public bool NestedInstances { get; set; }

		/// <summary>
		/// Gets the objects.
		/// </summary>
		/// <value>The objects.</value>
		public IEnumerable<IObject> Objects { get { return _assembleObjects; } }

		/// <summary>
		/// Gets the attachments.
		/// </summary>
		/// <value>The attachments.</value>
		public IEnumerable<IAttachmentInfo> Attachments { get { return new IAttachmentInfo[0]; } }

		/// <summary>
		/// Gets or sets the configuration.
		/// </summary>
		/// <value>The configuration.</value>
		public PublisherConfiguration Configuration { get; set; }

		/// <summary>
		/// Gets the number of object on the category.
		/// </summary>
		/// <value>The object count.</value>
		public int GetObjectCount(bool excludeHidden)
		{
			// excludeHidden is ignored; IsHidden is always false here, so every object is counted.
			return Objects.Count();
		}
	}
}
