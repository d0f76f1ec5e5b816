/*
 * Turns a source document's flat object list into publishable categories. Objects are grouped by
 * category name. Within each group, every distinct type becomes a type object, and every instance
 * with a positive Id becomes an instance object linked to that type. Identity-like properties
 * (source id, unique id, elevations) are lifted onto object fields and left out of the parameter
 * lists. A source document id and a family name are added as extra parameters. Categories are
 * built once in the constructor, and AddAttachments can later put an attachment category in front
 * of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using Assemble.Public.Publish;
using Assemble.Wcf.Contracts;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;
using NLog;

namespace Assemble.Api.Publish
{
    public class DocumentFromSourceDocument : IDocument, IConfigurable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly List<ICategory> _categories;
        private CancellationToken _cancellation;
        /// <summary>
        /// Group name given to the added SourceDocumentId parameter.
        /// </summary>
        private const string IdentityPropertyGroup = "Identity Data";

        public DocumentFromSourceDocument(ISourceDocument sourceDocument)
        {
            Logger.Info("DocumentFromSourceDocument");
            FilePath = sourceDocument.Name;

            // ToList runs the category iterator once, here. Grouping and object creation therefore
            // happen at construction, and the list can be edited later. Each object's Parameters
            // stays a lazy sequence that is evaluated whenever it is read.
            _categories = GetCategories(sourceDocument).ToList();
        }

        public void StartTransaction()
        {
        }

        public void EndTransaction(bool rollback)
        {
        }

        public void AddAttachments(AttachmentsCategory attachments)
        {
            // Index 0 places the attachment category ahead of every object category in Categories.
            _categories.Insert(0,attachments);
        }

        public Datasource Datasource { get; set; }
        public PublisherConfiguration Configuration { get; set; }
        public IEnumerable<ICategory> Categories => _categories;
        /// <summary>
        /// Builds a new list of names on each read.
        /// </summary>
        public ICollection<ApplicationCategory> CategoryNames => Categories.Select(c => new ApplicationCategory(c.Name)).ToList();
        public ICollection<EnumCatalogItem> EnumCatalog => new EnumCatalogItem[0];
        public IEnumerable<IUnitSetting> UnitSettings => new IUnitSetting[0];
        public IEnumerable<ApplicationCategory> ReferenceCategories => new ApplicationCategory[0];
        /// <summary>
        /// For a FilePath ending in "plan.dat", Name gives "plan" and FileName gives "plan.dat".
        /// </summary>
        public string Name => Path.GetFileNameWithoutExtension(FilePath);
        public string FileName => Path.GetFileName(FilePath);
        public string FilePath { get; }
        public long SourceDocumentId { get; set; }
        public string SourceDocumentUniqueId { get; set; }
        public void SetCancellationToken(CancellationToken token)
        {
            _cancellation = token;
        }

        /// <summary>
        /// Hands out ids in descending order for types whose source id is 0. NextId returns the
        /// current value and then decrements it, so the first call gives long.MaxValue and the
        /// second gives long.MaxValue - 1.
        /// </summary>
        private class IdGenerator
        {
            public long CurrentId { get; private set; } = long.MaxValue;
            public long NextId => CurrentId--;
        }

        public Coordinates Coordinates { get; }
        public Coordinates PublishCoordinates { get; set; }

        private static IEnumerable<ICategory> GetCategories(ISourceDocument sourceDocument)
        {
            // Objects is enumerated here for the count and again below for grouping.
            Logger.Info($"GetCategories: Cnt={sourceDocument.Objects?.Count() ?? 0}");
            
            // A document without objects produces no categories.
            if (sourceDocument.Objects == null) { yield break; }

            // One generator serves all categories, so generated type ids do not repeat within the
            // document.
            var typeIds = new IdGenerator();
            // GroupBy keeps categories in the order their names first appear.
            foreach (var category in sourceDocument.Objects.GroupBy(obj => obj.CategoryName))
            {
                var categoryName = category.Key;
                // Holds both type objects and instance objects for this category. A type is added
                // when it is first met, so it comes before its first instance.
                var asmObjects = new List<IObject>();

                foreach (var obj in category)
                {
                    // The type is resolved even for objects with Id 0 or below. Types of skipped
                    // objects are therefore still published.
                    var asmType = GetOrCreateAsmType(asmObjects, sourceDocument, obj.Type, typeIds);
                    // Only objects with a positive Id become instances.
                    if (obj.Id > 0)
                    {
                        // A missing geometry key leaves mesh null, so the instance is published
                        // without geometry.
                        sourceDocument.Geometries.TryGetValue(obj.GeometryId, out var mesh);
                        var asmInstance = new AsmObject
                        {
                            Id = obj.Id,
                            SourceDocumentId = sourceDocument.Id,
                            Name = obj.Name,
                            IsType = false,
                            TypeId = asmType== null ? 0 : asmType.TypeId,
                            IsNullType = asmType != null && asmType.IsNullType,
                            Parameters = GetParameters(sourceDocument, obj),
                            GeometryId = obj.GeometryId,
                            Geometry = mesh
                        };
                        // Runs after the initializer so that properties override fields. A "Source
                        // Id" property replaces the Id copied above.
                        SetInstanceValuesFromSourceDocProperties(asmInstance, obj);
                        asmObjects.Add(asmInstance);
                    }
                }

                // This runs only after all instances are built, because each instance copied its
                // TypeId from the type object first.
                foreach (var obj in asmObjects.Where(obj => obj.IsType))
                {
                    ((AsmObject) obj).TypeId = 0; //cannot have type Ids inside type objects, remove type ids from types.
                }

                // Each category keeps the default Id 0 and is not hidden.
                yield return new AsmCategory
                {
                    Name = categoryName,
                    Objects = asmObjects
                };
            }
        }

        private static void SetInstanceValuesFromSourceDocProperties(AsmObject asmInstance, IAssembleObject sourceDocObject)
        {
            var sourceIdProp = GetProperty(sourceDocObject.Properties, "Source Id", "SourceId");
            if (sourceIdProp != null)
            {
                // The unboxing cast needs the value to be a boxed long. Any other type throws
                // InvalidCastException.
                asmInstance.Id = (long)sourceIdProp.Value;
            }

            var uniqueIdProp = GetProperty(sourceDocObject.Properties, "Unique Id", "UniqueId");
            if (uniqueIdProp != null)
            {
                asmInstance.UniqueId = uniqueIdProp.Value as string;
            }

            var baseLevelProp = GetProperty(sourceDocObject.Properties, "Base Level Elevation", "BaseLevelElevation");
            if (baseLevelProp != null)
            {
                // The "as" conversion gives null for any value that is not a double. For example,
                // a boxed int 5 yields null.
                asmInstance.BaseLevelElevation = baseLevelProp.Value as double?;
            }

            var topLevelProp = GetProperty(sourceDocObject.Properties, "Top Level Elevation", "TopLevelElevation");
            if (topLevelProp != null)
            {
                asmInstance.TopLevelElevation = topLevelProp.Value as double?;
            }
        }

        /// <summary>
        /// Tries each name in the given order and returns the first exact, case-sensitive match. If
        /// both "Source Id" and "SourceId" exist, the spaced name wins. Null properties give null.
        /// </summary>
        private static IAssembleProperty GetProperty(IEnumerable<IAssembleProperty> sourceDocProperties, params string[] propertyNames)
        {
            if (sourceDocProperties == null) return null;
            foreach (var propertyName in propertyNames)
            {
                var prop = sourceDocProperties.FirstOrDefault(p => p.Name == propertyName);
                if (prop != null) return prop;
            }

            return null;
        }
        
        private static void SetTypeValuesFromSourceDocProperties(AsmObject asmType, IAssembleType sourceDocType)
        {
            var uniqueIdProp = GetProperty(sourceDocType.Properties, "Unique Id","UniqueId");
            if (uniqueIdProp != null)
            {
                asmType.UniqueId = uniqueIdProp.Value as string;
            }
        }

        /// <summary>
        /// Types with source id 0 are matched by name and get a generated id. All other types are
        /// matched by their id. The search covers only this category's list, so a type used in two
        /// categories becomes two type objects. An id-0 type used in two categories gets a
        /// different generated id in each.
        /// </summary>
        private static IObject GetOrCreateAsmType(ICollection<IObject> objects, ISourceDocument sourceDoc, IAssembleType sourceDocType, IdGenerator typeIdGenerator)
        {
            if (sourceDocType == null) { return null; }
            var isNullType = sourceDocType.Id == 0;

            var existing = isNullType
                ? objects.FirstOrDefault(t => t.IsType && t.Name == sourceDocType.Name)
                : objects.FirstOrDefault(t => t.IsType && t.Id == sourceDocType.Id);
            if (existing != null)
            {
                return existing;
            }
            // For example, the first id-0 type gets long.MaxValue and the next distinct one gets
            // long.MaxValue - 1. A type with source id 42 keeps 42 as both Id and TypeId.
            var typeId = isNullType ? typeIdGenerator.NextId : sourceDocType.Id;
            var asmType = new AsmObject
            {
                Id = typeId,
                Name = sourceDocType.Name,
                TypeId = typeId,
                IsType = true,
                IsNullType = isNullType,
                Parameters = GetParameters(sourceDoc, sourceDocType)
            };
            // Only the unique id is lifted for types. Elevations and source id are not lifted.
            SetTypeValuesFromSourceDocProperties(asmType, sourceDocType);
            objects.Add(asmType);
            return asmType;
        }

        /// <summary>
        /// Instance parameters skip the names that SetInstanceValuesFromSourceDocProperties moves
        /// onto fields, as well as IsType and TypeId.
        /// </summary>
        private static IEnumerable<AsmParameter> GetParameters(ISourceDocument sourceDoc, IAssembleObject sourceDocObject)
        {
            if (sourceDocObject.Properties != null)
            {
                foreach (var prop in sourceDocObject.Properties)
                {
                    switch (prop.Name)
                    {
                        case "SourceId":
                        case "Source Id":
                        case "IsType":
                        case "TypeId":
                        case "UniqueId":
                        case "BaseLevelElevation":
                        case "TopLevelElevation":
                        case "Base Level Elevation":
                        case "Top Level Elevation":
                            continue;
                    }
                    yield return new AsmParameter(prop);
                }
            }
            // The SourceDocumentId parameter is added only when the document id is nonzero.
            if (sourceDoc.Id != 0)
            {
                yield return new AsmParameter
                {
                    Name = "SourceDocumentId",
                    Value = sourceDoc.Id,
                    Type = ParameterType.Integer,
                    SourceParameterGroup = IdentityPropertyGroup
                };
            }
            // A family name made of null, empty or only whitespace adds no parameter.
            if (!string.IsNullOrWhiteSpace(sourceDocObject.FamilyName))
            {
                yield return new AsmParameter
                {
                    Name = "Family Name",
                    Value = sourceDocObject.FamilyName,
                    Type = ParameterType.String
                };
            }
        }
        /// <summary>
        /// Type parameters skip only the exact name "UniqueId". A property named "Unique Id" still
        /// appears as a parameter, although its value is also lifted onto the type.
        /// </summary>
        private static IEnumerable<AsmParameter> GetParameters(ISourceDocument sourceDoc, IAssembleType sourceDocType)
        {
            if (sourceDocType.Properties != null)
            {
                foreach (var prop in sourceDocType.Properties)
                {
                    if (prop.Name == "UniqueId") continue;
                    yield return new AsmParameter(prop);
                }
            }
            if (sourceDoc.Id != 0)
            {
                yield return new AsmParameter
                {
                    Name = "SourceDocumentId",
                    Value = sourceDoc.Id,
                    Type = ParameterType.Integer,
                    SourceParameterGroup = IdentityPropertyGroup
                };
            }
        }
    }
}
