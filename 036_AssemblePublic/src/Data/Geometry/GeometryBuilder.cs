/*
 * Collects geometry definitions keyed by an integer, attaches a new instance to a definition on
 * each AddInstance call, and keeps a running estimate of their size in bytes. The definition
 * dictionary is concurrent, so threads may race to create the same key; the definition that gets
 * stored wins and the others are dropped. Build returns a snapshot list of the stored definitions,
 * and Clear resets both the definitions and the size.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;


namespace Assemble.Public.Data.Geometry
{
	public class GeometryBuilder
	{
		private ConcurrentDictionary<int, GeometryDefinition> Definitions { get; set; } = new ConcurrentDictionary<int, GeometryDefinition>();

		private long _size;

		public void Clear()
		{
			Definitions.Clear();
			_size = 0;
		}

		public long Size => _size;

		public bool IsEmpty => Definitions.Count == 0;
		
		public List<GeometryDefinition> Build()
		{
			return Definitions.Values.ToList();
		}

		/// <summary>
		/// The factory runs only when the key is missing. If it returns null, nothing is stored, no
		/// size is added and null is returned.
		/// </summary>
		public GeometryInstance AddInstance(int key, Func<int, GeometryDefinition> definitionFactory, Func<GeometryDefinition, GeometryInstance> instanceFactory)
		{
			GeometryDefinition definition;
			bool created = false;
				
			if(!Definitions.TryGetValue(key, out definition) )
			{
				definition = definitionFactory( key );
				created = true;
			}

			if ( definition == null )
			{
				return null;
			}
				
			// If another thread stored a definition first, the stored one is used here instead.
			GeometryDefinition stored = Definitions.GetOrAdd(key, definition);
			if ( !ReferenceEquals( stored, definition ) )
			{
				definition = stored;
				created = false;
			}
			GeometryInstance instance = instanceFactory(definition);
			definition.Instances.Add(instance);

			// Mesh data is counted once per definition, and only by the call that stored it: 12
			// bytes per vertex, 4 per face and 4 per index. For example, 8 vertices and 6 faces of
			// 4 indices give 96 + 24 + 96 = 216 bytes.
			if ( created )
			{
				foreach ( Renderable renderable in definition.Renderables )
				{
					var mesh = renderable as Mesh;
					if ( mesh != null )
					{
						_size += mesh.Vertices.Count * 3 * 4;
						_size += mesh.Faces.Count * 1 * 4;
							
						foreach ( var face in mesh.Faces )
						{
							_size += face.Indices.Count * 1 * 4;  
						}
					}
				}
			}

			// Every instance, new definition or not, adds 8 + 64 = 72 bytes.
			_size += 8 * 1 + 4 * 16;

			return instance;
		}
	}
}
