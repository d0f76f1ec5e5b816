/*
 * Builds one Unit, including its DimensionType, from the reader's current row, finding each
 * column's position through the base class's _ordinals lookup.
 */
using Assemble.Domain.Entities;
using System.Data;

namespace Assemble.Data.Readers
{
    public class UnitReader : EntityReader<Unit>
    {
        public UnitReader(IDataReader reader) : base(reader) { }

        public override Unit Read()
        {
            // Every column except DimensionTypeDescription is read without checking that it
            // exists; only the description is optional.
            var entity = new Unit
            {
                Id = _reader.GetInt32(_ordinals["Id"]),
                Name = _reader.GetNullableString(_ordinals["Name"]),
                Abbreviation = _reader.GetNullableString(_ordinals["Abbreviation"]),
                Scale = _reader.GetDouble(_ordinals["Scale"]),
                Shift = _reader.GetDouble(_ordinals["Shift"]),
                System = _reader.GetNullableString(_ordinals["System"]),
                Symbol = _reader.GetNullableString(_ordinals["Symbol"]),
                DimensionType = new DimensionType
                {
                    Id = _reader.GetInt32(_ordinals["DimensionTypeId"]),
                    Description = (_ordinals.ContainsKey("DimensionTypeDescription") ?
                        _reader.GetNullableString(_ordinals["DimensionTypeDescription"]) : "Not Set")
                }
            };
            return entity;
        }
    }
}
