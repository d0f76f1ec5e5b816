/*
 * DeflateObject writes a value with DataContractSerializer through a binary XML writer into a
 * deflate stream and returns the compressed bytes. InflateObject reverses that for a given type.
 * CopyObjectValues copies properties between two objects by name using reflection.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;

namespace Assemble.Common.Dto.Utility
{
    /// <summary>
    /// Deflated data-contract copies of objects, and member-wise copying between objects.
    /// </summary>
    public static class ObjectCopier
    {
        public static byte[] DeflateObject(object value)
        {
            using (var output = new MemoryStream())
            {
                // The deflate stream and the writer are closed before ToArray, so all compressed
                // bytes are flushed into output. Reading output inside these scopes would give a
                // truncated result.
                using (var deflate = new DeflateStream(output, CompressionLevel.Optimal))
                using (var writer = XmlDictionaryWriter.CreateBinaryWriter(deflate))
                {
                    // Serializes by the runtime type, so InflateObject must be called with that
                    // type or one whose data contract matches it.
                    new DataContractSerializer(value.GetType()).WriteObject(writer, value);
                }
                return output.ToArray();
            }
        }

        public static T InflateObject<T>(byte[] data)
        {
            using (var deflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var reader = XmlDictionaryReader.CreateBinaryReader(deflate, XmlDictionaryReaderQuotas.Max))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
            }
        }

        /// <summary>
        /// Copies every readable public property of the source onto the target's writable property of the same name and a fitting type.
        /// </summary>
        public static void CopyObjectValues(object source, object target)
        {
            var targetType = target.GetType();
            foreach (var property in source.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                var targetProperty = targetType.GetProperty(property.Name);
                // Both sides skip indexers. The type check lets a value go into a property of the
                // same or a base type but not the reverse: for example, a string goes into an
                // object property, but an object does not go into a string property.
                if (targetProperty != null && targetProperty.CanWrite && targetProperty.GetIndexParameters().Length == 0
                    && targetProperty.PropertyType.IsAssignableFrom(property.PropertyType))
                {
                    targetProperty.SetValue(target, property.GetValue(source));
                }
            }
        }
    }
}
