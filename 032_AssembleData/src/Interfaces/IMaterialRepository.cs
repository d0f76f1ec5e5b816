/*
 * Marked Obsolete. It finds all materials for one model version.
 */
using System;
using System.Collections.Generic;

using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Visualization;

namespace Assemble.Data.Interfaces;

[Obsolete]
public interface IMaterialRepository
{
	IList<Material> FindAllByModelVersion(ModelVersion modelVersion);
}
