/*
 * Turns a category DTO into AssembleObject entities for a target category and datasource.
 */
using Assemble.Domain.Entities;
using System.Collections.Generic;

namespace Assemble.Dto.Contracts.Interfaces;

public interface ICategoryTransformer
{
    List<AssembleObject> Transform(CategoryDto dto, Category targetCategory, Datasource datasource);
}
