/*
 * Turns each property of an object that carries the PublishToAssemble attribute into an
 * EditableParameter, reading properties through TypeDescriptor so any object type can be passed
 * in. For each marked property it takes the current value, picks a parameter type from the
 * property's CLR type, and picks a unit string from the attribute's unit category and the supplied
 * drawing units. Because the method is an iterator, nothing is read until the caller enumerates,
 * and values reflect the object at that moment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.Common.Publishing;

namespace Assemble.Publisher.CADWorx
{
    public class AssembleProperties
    {
        public static IEnumerable<EditableParameter> GetAssembleProperties(object obj, IDrawingUnits units)
        {
            foreach (PropertyDescriptor o in TypeDescriptor.GetProperties(obj))
            {
                // Properties without the attribute are skipped; the pattern match both finds the
                // attribute and binds it to p.
                if (
                    o.Attributes.Cast<Attribute>()
                        .SingleOrDefault(attr => attr is PublishToAssemble) is PublishToAssemble p)
                {
                    var value = o.GetValue(obj);
                    // Any property type not listed below, such as an enum or a point, falls back
                    // to Name.
                    var type = ParameterType.Name;
                    if (o.PropertyType == typeof(string))
                    {
                        type = ParameterType.String;
                    }
                    else if (o.PropertyType == typeof(double))
                    {
                        type = ParameterType.Double;
                    }
                    else if (o.PropertyType == typeof(int))
                    {
                        type = ParameterType.Integer;
                    }
                    else if (o.PropertyType == typeof(bool))
                    {
                        type = ParameterType.Bool;
                    }
                    else if (o.PropertyType == typeof(long))
                    {
                        type = ParameterType.Long;
                    }

                    // None leaves the unit empty, and angles are always labelled radians whatever
                    // the drawing units are.
                    var unit = "";
                    switch (p.UnitType)
                    {
                        case AssembleUnitType.Distance:
                            unit = units.Distance;
                            break;
                        case AssembleUnitType.Area:
                            unit = units.Area;
                            break;
                        case AssembleUnitType.Volume:
                            unit = units.Volume;
                            break;
                        case AssembleUnitType.Angle:
                            unit = "Radians";
                            break;
                    }
                    yield return new EditableParameter(p.PublishName, value, type, unit);
                }
            }
        }
    }
}
