/*
 * Round-trips three wire types and checks that nested values survive. A CategoryDto goes through
 * CategoryDtoStream, while an UpdateDto and a PublisherConfiguration go through
 * DataContractSerializer over a MemoryStream. Each serializer test writes, rewinds the stream to
 * zero and reads back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Numerics;
using Assemble.Dto.Contracts;
using Assemble.Public.Data.Geometry;
using Assemble.Wcf.Contracts;
using Xunit;

namespace Assemble.Tests.DtoContracts
{
    public class WireContractTests
    {
        [Fact]
        public void CategoryStream_CarriesObjectsAndGeometry()
        {
            // One triangle with vertices (0,0,0), (1,0,0) and (0,1,0), tied below to object 42
            // with a translation of (1,2,3).
            var builder = new MeshBuilder(new Material { Color = Color.FromRgba(1, 2, 3, 255) });
            builder.AddTriangle(Vector3.Zero, Vector3.UnitX, Vector3.UnitY);
            var category = new CategoryDto
            {
                Name = new ApplicationCategory("Walls", 7),
                Objects = new Dictionary<long, ObjectDto>
                {
                    [42] = new ObjectDto { ParameterDtos = new Dictionary<string, ParameterDto> { ["Mark"] = new ParameterDto { Key = "Mark", Value = "A-7", Type = Assemble.Domain.Interfaces.ParameterType.Text } }, IsType = true }
                },
                Geometry = new List<GeometryDefinition>
                {
                    new GeometryDefinition { Renderables = { builder.Build() }, Instances = { new GeometryInstance { SourceId = 42, Transform = Matrix4x4.CreateTranslation(1, 2, 3) } } }
                }
            };

            // The third vertex (0,1,0) shifted by the lone instance's translation (1,2,3) gives
            // the (1,3,3) checked below.
            var read = new CategoryDtoStream(category).ReadDto();

            // The read category equals one built without an id, yet the id 7 still comes back, so
            // equality here does not depend on the id.
            Assert.Equal(new ApplicationCategory("Walls"), read.Name);
            Assert.Equal(7, read.Name.Id);
            Assert.True(read.Objects[42].IsType);
            Assert.Equal("A-7", read.Objects[42].ParameterDtos["Mark"].Value);
            // Geometry travels in the codec's layout, which bakes a lone instance's transform in.
            Assert.Equal(new Vector3(1, 3, 3), ((Mesh)read.Geometry[0].Renderables[0]).Vertices[2]);
            Assert.Equal(42, read.Geometry[0].Instances[0].SourceId);
        }
    
        [Fact]
        public void UpdateDto_TravelsDeflatedThroughTheDataContract()
        {
            var item = new UpdateItem { UniqueId = "u-1", SourceId = 5 };
            // The referenced category carries id 3, which the test checks after the round trip.
            item.Updates["Mark"] = new List<UpdateValue> { new UpdateValue { Value = "A-7", ReferencedCategory = new ApplicationCategory("Doors", 3) } };
            var dto = new UpdateDto
            {
                QueryInfo = new UpdateQueryInfo { ModelVersionId = 9, UpdateQueryInfoItems = { new UpdateQueryInfoItem { CategoryName = "Doors", Take = 50 } } },
                DataItemLists = new List<UpdateItemList> { new UpdateItemList(new[] { item }) { CategoryId = 3, CategoryName = "Doors" } }
            };

            var serializer = new DataContractSerializer(typeof(UpdateDto));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, dto);
            // Rewinding is needed because WriteObject leaves the position at the end, where
            // ReadObject would find nothing.
            stream.Position = 0;
            var read = (UpdateDto)serializer.ReadObject(stream);

            Assert.Equal(9, read.QueryInfo.ModelVersionId);
            Assert.Equal(50, read.QueryInfo.UpdateQueryInfoItems[0].Take);
            Assert.Equal("Doors", read.DataItemLists[0].CategoryName);
            // DataItemLists[0][0] is the first UpdateItem in the first list, and its "Mark" entry
            // is the list of values set above.
            var value = read.DataItemLists[0][0].Updates["Mark"][0];
            Assert.Equal("A-7", value.Value);
            Assert.Equal(3, value.ReferencedCategory.Id);
        }
    
        [Fact]
        public void PublisherConfiguration_CarriesFeaturesAndCategoriesMatchByName()
        {
            // No features are set, so the Publish check below depends on what the type supplies by
            // default and keeps through deserialization.
            var configuration = new PublisherConfiguration { CategoriesToExtract = new List<ApplicationCategory> { new ApplicationCategory("Walls") } };
            var serializer = new DataContractSerializer(typeof(PublisherConfiguration));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, configuration);
            stream.Position = 0;
            var read = (PublisherConfiguration)serializer.ReadObject(stream);

            Assert.True(read.IsFeatureSupported(PublisherFeature.Publish));
            // The id-less "Walls" must match "Walls" with id 11 and nothing else, so categories
            // are expected to compare by name only.
            var documentCategories = new[] { new ApplicationCategory("Walls", 11), new ApplicationCategory("Doors", 12) };
            Assert.Single(documentCategories.Intersect(read.CategoriesToExtract));
        }
    }
}
