/*
 * Decodes a binary stream of geometry definitions: a leading 32-bit definition count, then each
 * definition's renderables and instances. Values are read little-endian through BinaryReader,
 * which leaves the caller's stream open when disposed. ReadAll drives the loop and Read decodes
 * one definition. Read turns an early end of stream into null, and ReadAll treats that null as the
 * end of the list. Only renderable type id 0, a mesh, is understood.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;

namespace Assemble.Public.Data.Geometry
{
	public class GeometryReader : IDisposable
	{
		private readonly BinaryReader _reader;

		/// <summary>
		/// Reads only the leading four-byte definition count and leaves the stream positioned just
		/// after it.
		/// </summary>
		public static int GetGeometryDefinitionsCount(Stream stream)
		{
			var buffer = new byte[4];
			buffer[0] = (byte)stream.ReadByte();
			buffer[1] = (byte)stream.ReadByte();
			buffer[2] = (byte)stream.ReadByte();
			buffer[3] = (byte)stream.ReadByte();

			return BitConverter.ToInt32(buffer, 0);
		}

		public static List<GeometryDefinition> ReadAll(Stream stream)
		{
			using (var reader = new GeometryReader(stream))                
			{
				var buffer = new byte[4];
				buffer[0] = (byte)stream.ReadByte();
				buffer[1] = (byte)stream.ReadByte();
				buffer[2] = (byte)stream.ReadByte();
				buffer[3] = (byte)stream.ReadByte();

				var definitionCount = BitConverter.ToInt32(buffer, 0);

				// A count of zero yields null rather than an empty list.
				if (definitionCount == 0)
				{
					return null;
				}

				var geometries = new List<GeometryDefinition>();

				for (int i = 0; i < definitionCount; i++)
				{
					// A definition cut short by the end of the stream stops the loop, so the list
					// may hold fewer entries than the count says.
					var definition = reader.Read();
					if (definition == null)
					{
						break;
					}

					geometries.Add(definition);
				}

				return geometries;
			}
		}

		public GeometryReader(Stream stream)
		{
			// leaveOpen keeps the stream usable after Dispose. The encoding only affects character
			// reads, and this class makes none.
			_reader = new BinaryReader(stream, new UTF8Encoding(false),
				leaveOpen: true);
		}

		/// <summary>
		/// Layout is an int32 renderable count, the renderables, an int32 instance count, then the
		/// instances. An EndOfStreamException from any nested read discards the partial definition
		/// and returns null. Other exceptions propagate.
		/// </summary>
		public GeometryDefinition Read()
		{
			try
			{
				int renderableCount = _reader.ReadInt32();
				var definition = new GeometryDefinition();

				for (int i = 0; i < renderableCount; i++)
				{
					definition.Renderables.Add(ReadRenderable());
				}

				int instanceCount = _reader.ReadInt32();
				for (int i = 0; i < instanceCount; i++)
				{
					definition.Instances.Add(ReadInstance());
				}

				return definition;
			}
			catch (EndOfStreamException)
			{
				return null;
			}
		}

		private GeometryInstance ReadInstance()
		{
			var instance = new GeometryInstance
			{
				SourceDocumentId = _reader.ReadInt64(),
				SourceId = _reader.ReadInt64()
			};

			// One byte gives the number of transform floats. A value of 0 leaves Transform as the
			// all-zero default Matrix4x4, not the identity. A value of 12 or 16 is read, and
			// anything else throws.
			int transformLength = _reader.ReadByte();

			if (transformLength == 0)
			{
				return instance;
			}

			if (transformLength != 12 && transformLength != 16)
			{
				throw new ArgumentOutOfRangeException($"Unexpected transform length for ({instance.SourceDocumentId}/{instance.SourceId}): {transformLength}");
			}

			var transformValues = new List<float>();
			for (int i = 0; i < transformLength; i++)
			{
				transformValues.Add(_reader.ReadSingle());
			}

			// Twelve floats are widened to a 4x4 matrix by inserting 0 after every third value and
			// appending 1, so a0..a11 become the rows (a0,a1,a2,0), (a3,a4,a5,0), (a6,a7,a8,0) and
			// (a9,a10,a11,1).
			if (transformLength == 12)
			{
				transformValues.Insert(3, 0.0f);
				transformValues.Insert(7, 0.0f);
				transformValues.Insert(11, 0.0f);
				transformValues.Add(1.0f);
			}

			instance.Transform = new Matrix4x4(
				transformValues[0], transformValues[1], transformValues[2], transformValues[3],
				transformValues[4], transformValues[5], transformValues[6], transformValues[7],
				transformValues[8], transformValues[9], transformValues[10], transformValues[11],
				transformValues[12], transformValues[13], transformValues[14], transformValues[15]);

			return instance;
		}

		private Renderable ReadRenderable()
		{
			// A one-byte type id comes before each renderable. Zero means a mesh; any other value
			// throws NotSupportedException.
			byte typeId = _reader.ReadByte();

			if (typeId == 0)
			{
				return ReadMesh();
			}

			throw new NotSupportedException($"Unexpected renderable type id: {typeId}");
		}

		private Mesh ReadMesh()
		{
			var mesh = new Mesh();

			// Mesh layout is an int32 vertex count, three floats per vertex, an int32 face count,
			// then the faces.
			int vertexCount = _reader.ReadInt32();
			for (int i = 0; i < vertexCount; i++)
			{
				mesh.Vertices.Add(new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle()));
			}

			int faceCount = _reader.ReadInt32();
			for (int i = 0; i < faceCount; i++)
			{
				mesh.Faces.Add(ReadFace());
			}

			return mesh;
		}

		private Face ReadFace()
		{
			// Face layout is four color bytes in red, green, blue, alpha order, then an int32
			// index count and the indices. C# evaluates arguments left to right, which fixes that
			// byte order.
			var face = new Face
			{
				Material = new Material
				{
					Color = Color.FromRgba(_reader.ReadByte(), _reader.ReadByte(), _reader.ReadByte(), _reader.ReadByte())
				}
			};

			int indexCount = _reader.ReadInt32();
			for (int i = 0; i < indexCount; i++)
			{
				face.Indices.Add(_reader.ReadInt32());
			}

			return face;
		}

		public void Dispose()
		{
			_reader.Dispose();
		}
	}
}
