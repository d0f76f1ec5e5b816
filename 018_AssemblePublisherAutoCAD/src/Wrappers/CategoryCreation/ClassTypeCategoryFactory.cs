/*
 * Maps one exact DBObject subclass to a fixed category name. Matching compares the runtime type
 * for equality, so subclasses of ClassType do not match. IsTypeSpecific is true, which lets
 * CategoryBuilder cache this factory per type. Create and GetCategoryName both repeat the match
 * and throw ArgumentException for any other type.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Assemble.Domain.Utility;

namespace Assemble.Publisher.AutoCAD.Wrappers.CategoryCreation
{
    public class ClassTypeCategoryFactory : ICategoryCreator
    {
        /// <summary>
        /// The default category name is derived from classType.Name with SplitUpperCaseToString.
        /// </summary>
        public ClassTypeCategoryFactory(System.Type classType) : this(classType, classType.Name.SplitUpperCaseToString()) { }

        public ClassTypeCategoryFactory(System.Type classType, string categoryName)
        {
            // IsSubclassOf is false for the type itself, so typeof(DBObject) is rejected along
            // with unrelated types.
            if (!classType.IsSubclassOf(typeof(DBObject)))
            {
                throw new ArgumentException("Specified class type must inherit from AutoCAD's DBObject: " + classType.Name);
            }
            ClassType = classType;
            CategoryName = categoryName;
        }

        public System.Type ClassType { get; }
        public string CategoryName { get; }

        public bool IsTypeSpecific
        {
            get { return true; }
        }

        public bool CanCreate(DBObject dbObject)
        {
            return ClassType == dbObject.GetType();
        }

        public AcadCategory Create(DBObject dbObject, BuildingWorks buildingWorks)
        {
            if (!CanCreate(dbObject))
            {
                throw new ArgumentException("Cannot create a " + CategoryName +
                                            " category with an object of type " + dbObject.GetType().Name);
            }
            return new AcadCategory(CategoryName);
        }

        public string GetCategoryName(DBObject dbObject)
        {
            if (!CanCreate(dbObject))
            {
                throw new ArgumentException("Cannot create a " + CategoryName +
                                            " category with an object of type " + dbObject.GetType().Name);
            }
            return CategoryName;
        }
    }
}
