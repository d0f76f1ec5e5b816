/*
 * Scoped guard around one level of nested parameter creation. Construction increments a per-thread
 * depth and Dispose decrements it, so each instance must be disposed, as a using block does.
 * CanRecurse is true while the depth is at most 3.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation
{
    //This class is a safeguard against infinite recursion when creating parameters.
    public class RecursionAvoider : IDisposable
    {
        [ThreadStatic]
        private static int _depth;
        private PropertyDescriptor _current;

        private static List<PropertyDescriptor> _previousDescriptors = new List<PropertyDescriptor>();

        /// <summary>
        /// Zeroes only the calling thread's depth; descriptors already in the shared list stay
        /// there.
        /// </summary>
        public static void Reset()
        {
            _depth = 0;
        }

        public RecursionAvoider(PropertyDescriptor propertyDescriptor, object child)
        {
            _depth++;
            // Depths 1, 2 and 3 allow recursion, and the fourth nested guard gets false. A refused
            // guard still counts toward the depth until disposed.
            CanRecurse = _depth <= 3;
            _previousDescriptors.Add(propertyDescriptor);
            _current = propertyDescriptor;
        }

        public void Dispose()
        {
            _previousDescriptors.Remove(_current);
            _depth--;
        }

        public bool CanRecurse { get; private set; }
    }
}
