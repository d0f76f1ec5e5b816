/*
 * Base for unit factories that choose a unit label from a UnitTypeAttribute on a property
 * descriptor. A subclass names the unit kind it handles and computes the label.
 * CanCreateFromAttribute matches the attribute's kind against that unit kind; CreateFromAttribute
 * throws when they do not match, and TryCreateFromAttribute returns null instead.
 */
using System.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

public abstract class AutoCadAttributeUnitTypeFactory : IAttributeUnitCreator
{
    protected abstract UnitType GetUnitType();

    public bool CanCreateFromAttribute(PropertyDescriptor propertyDescriptor, object obj)
    {
        var attr = GetUnitTypeAttribute(propertyDescriptor, obj);
        return attr != null && attr.UnitType == GetUnitType();
    }

    protected abstract string CreateWorker(PropertyDescriptor propertyDescriptor, object obj);

    public string CreateFromAttribute(PropertyDescriptor propertyDescriptor, object obj)
    {
        if (!CanCreateFromAttribute(propertyDescriptor, obj))
        {
            throw new ArgumentException("Cannot create unit");
        }

        return CreateWorker(propertyDescriptor, obj);
    }

    public string TryCreateFromAttribute(PropertyDescriptor propertyDescriptor, object obj)
    {
        if (!CanCreateFromAttribute(propertyDescriptor, obj))
        {
            return null;
        }

        return CreateFromAttribute(propertyDescriptor, obj);
    }

    protected UnitTypeAttribute GetUnitTypeAttribute(PropertyDescriptor propertyDescriptor, object obj)
    {
        try
        {
            if (propertyDescriptor != null && propertyDescriptor.Attributes != null)
            {
                // SingleOrDefault throws when a descriptor carries more than one
                // UnitTypeAttribute; the catch turns that into null, just like a missing attribute
                // or a null descriptor, so CanCreateFromAttribute returns false.
                return propertyDescriptor.Attributes.Cast<Attribute>()
                    .SingleOrDefault(attr => attr is UnitTypeAttribute) as UnitTypeAttribute;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
