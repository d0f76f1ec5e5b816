/*
 * File-conversion settings for geometry, tied to one model version by id, GUID and datasource
 * name.
 */
using System;

namespace Assemble.Jobs.Geometry;

public class ConvertGeometryParameters : FileConversionParameters
{
    public int ModelVersionId { get; set; }
    public Guid ModelVersionGuid { get; set; }
    public string ModelDatasource { get; set; }
}
