/*
 * Turns the attributes of an AutoCAD block into editable parameters, one per object that opens as
 * an AttributeReference, named by its tag and valued by its text string. Create reads the
 * collection through the property descriptor and opens each object id in a transaction from the
 * Database property, so that property must be set before the results are enumerated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.DatabaseServices;
using AttributeCollection = Autodesk.AutoCAD.DatabaseServices.AttributeCollection;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation
{
    public class AttributeCollectionParameterFactory: IParameterCreator
    {
        public Database Database
        {
            get;
            set;
        }

        public bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
        {
            return obj.GetObjectType(propertyDescriptor) == typeof (AttributeCollection);
        }

        /// <summary>
        /// Because this is an iterator, the CanCreate check and the transaction run only once
        /// enumeration starts, and the transaction stays open until enumeration ends or the
        /// enumerator is disposed.
        /// </summary>
        public IEnumerable<IParameter> Create(object obj, IUnitCreator unitCreator, PropertyDescriptor propertyDescriptor = null, string propertyName = null)
        {
            if (!CanCreate(obj, propertyDescriptor))
            {
                throw new ArgumentException("Cannot create AttrbuteCollection with this object");
            }
            var attributes = propertyDescriptor.GetValueOrNull(obj) as AttributeCollection;
            if (attributes != null && attributes.Count > 0)
            {
                using (var transaction = Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId objectId in attributes)
                    {
                        var att = transaction.GetObject(objectId, OpenMode.ForRead) as AttributeReference;
                        if (att != null)
                        {
                            yield return new EditableParameter() { Name = att.Tag, Value = att.TextString };
                        }
                    }

                }
            }
        }
    }
}
