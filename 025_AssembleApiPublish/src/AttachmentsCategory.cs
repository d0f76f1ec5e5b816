/*
 * Wraps a list of attachments as a category that has no objects, is never hidden and always
 * reports zero objects.
 */
using System.Collections.Generic;
using System.Linq;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;

namespace Assemble.Api.Publish
{
	/// <summary>
	/// Provides instance of ICategory from any IEnumerable of IAttachmentInfo
	/// </summary>
	public class AttachmentsCategory : ICategory, IConfigurable
	{
		public AttachmentsCategory(int categoryId, string categoryName, IEnumerable<IAttachmentInfo> attachments)
		{
			this.Id = categoryId;
			this.Name = categoryName;
			// ToList takes a snapshot, so later changes to the caller's sequence are not seen; a
			// null sequence throws here.
			Attachments = attachments.ToList();
		}

		public PublisherConfiguration Configuration { get; set; }
		public int Id { get; }
		public string Name { get; }
		public bool IsHidden => false;
		public bool NestedInstances { get; set; }
		public int GetObjectCount(bool excludeHidden) => 0;
		public IEnumerable<IObject> Objects => new IObject[0];
		public IEnumerable<IAttachmentInfo> Attachments { get; }
	}
}
