/*
 * Carries a value as a single byte-array data member, written by ObjectCopier.DeflateObject and
 * read back by ObjectCopier.InflateObject. CategoryDtoStream fixes the type to CategoryDto.
 */
using System.Runtime.Serialization;
using Assemble.Common.Dto.Utility;
using Assemble.Dto.Contracts;

namespace Assemble.Wcf.Contracts
{
    /// <summary>
    /// An operation argument carried as the deflated data-contract form of its value.
    /// </summary>
    [DataContract]
    public class DtoStream<T>
    {
        public DtoStream()
        {
        }

        public DtoStream(T dto)
        {
            WriteDto(dto);
        }

        [DataMember]
        public byte[] Data { get; set; }

        public void WriteDto(T dto)
        {
            // A null value is stored as null Data rather than serialized, and ReadDto turns null
            // Data back into default(T).
            Data = dto == null ? null : ObjectCopier.DeflateObject(dto);
        }

        public T ReadDto()
        {
            return Data == null ? default : ObjectCopier.InflateObject<T>(Data);
        }
    }

    [DataContract]
    public class CategoryDtoStream : DtoStream<CategoryDto>
    {
        /// <summary>
        /// Declares only the value-taking constructor.
        /// </summary>
        public CategoryDtoStream(CategoryDto dto) : base(dto)
        {
        }
    }
}
