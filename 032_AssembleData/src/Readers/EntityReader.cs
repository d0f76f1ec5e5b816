/*
 * Base for readers that map each row of an IDataReader to an entity: the constructor records
 * column ordinals by name, ReadList calls the subclass's Read for every row, and Dispose disposes
 * the reader.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Assemble.Domain.Core;

namespace Assemble.Data.Readers
{
  public abstract class EntityReader<T> : IDisposable
    where T : EntityObject
  {
    protected IDataReader _reader;

    public abstract T Read();

    protected readonly Dictionary<string, int> _ordinals = new Dictionary<string, int>();

    protected EntityReader(IDataReader reader)
    {
      this._reader = reader;
      for (var i = 0; i < _reader.FieldCount; ++i)
      {
        // Two columns with the same name make Add throw ArgumentException.
        _ordinals.Add(_reader.GetName(i), i);
      }
    }

    public List<T> ReadList()
    {
      var items = new List<T>();
      while (_reader.Read())
      {
        items.Add(Read());
      }
      return items;
    }

    public void Dispose()
    {
      if (_reader != null)
        _reader.Dispose();
    }
  }
}
