/*
 * Entity naming a category for Revit and AutoCAD sources and testing whether a source's category
 * matches an id and name pair.
 */
using System;
using Assemble.Domain.Core;

namespace Assemble.Domain.Entities;

public class Category : EntityObject
{
    public virtual string Name { get; set; }

    public virtual string RevitCategoryName { get; set; }

    public virtual string AutoCadCategoryName { get; set; }

    public virtual string DefaultTakeoffQuantity { get; set; }

    public virtual int? RevitCategoryId { get; set; }

    public virtual bool IsReferenced { get; set; }

    /// <summary>
    /// Any datasource other than Revit gets the AutoCAD name with no id.
    /// </summary>
    private Tuple<int?, string> GetCategoryName(Datasource datasource)
    {
        if (datasource != Datasource.Revit)
        {
            return new Tuple<int?, string>(null, AutoCadCategoryName);

        }
        return new Tuple<int?, string>(RevitCategoryId, RevitCategoryName);
    }

    /// <summary>
    /// Ids decide when both sides have one, so Revit id 5 matches target (5, "Other") whatever the
    /// names. Otherwise names are compared case-sensitively. A null target throws
    /// NullReferenceException.
    /// </summary>
    public virtual bool HasCategory(Datasource datasource, Tuple<int?, string> target)
    {
        var category = GetCategoryName(datasource);

        if (category.Item1.HasValue && target.Item1.HasValue)
        {
            return category.Item1.Value == target.Item1.Value;
        }
        return category.Item2 == target.Item2;
    }
}
