/*
 * Builds a reverse index of object-id references. FileObject makes an object write itself into
 * this filer through DwgOut, and every id it writes through the four soft/hard ownership/pointer
 * overrides is recorded as referenced by that object. GetReferences then lists, for a target id,
 * the filed objects that wrote it. The index persists across calls and grows with each FileObject.
 * Every candidate referrer must therefore be filed before querying. All other reads and writes are
 * no-ops or return defaults, so only id writes leave a trace.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Assemble.Publisher.AutoCAD.Wrappers.Filers
{
    /// <summary>
    /// Allows us to see which AutoCAD entities have references to other AutoCAD entities.
    /// This is useful when relationships are represented in AutoCAD using object id references.
    /// </summary>
    public class ReferencesFiler : DwgFiler
    {
        /// <summary>
        /// Keyed by Handle.Value, so ids are compared by handle number. Each write adds the
        /// referrer again, so an object writing the same id twice is listed twice.
        /// </summary>
        readonly Dictionary<long, List<DBObject>> _references = new Dictionary<long, List<DBObject>>();
        /// <summary>
        /// Non-null only during FileObject; WriteId records it as the referrer of every id written.
        /// </summary>
        DBObject _current;

        public IEnumerable<DBObject> GetReferences(ObjectId id)
        {
            // Unknown ids give an empty array, not null. Known ids return the internal list
            // itself.
            return _references.ContainsKey(id.Handle.Value) ? _references[id.Handle.Value] : new DBObject[0];
        }

        public void FileObject(DBObject dbObject)
        {
            _current = dbObject;
            // DwgOut calls back into the Write* overrides of this filer; the id writes reach
            // WriteId while _current is set.
            dbObject.DwgOut(this);
            _current = null;
        }

        void WriteId(ObjectId value)
        {
            // The list for a handle is created on its first reference.
            if (!_references.ContainsKey(value.Handle.Value))
            {
                _references[value.Handle.Value] = new List<DBObject>();
            }
            _references[value.Handle.Value].Add(_current);
        }

        /// <summary>
        /// All four id kinds, soft or hard and ownership or pointer, are recorded the same way,
        /// with no distinction kept.
        /// </summary>
        public override void WriteSoftOwnershipId(ObjectId value)
        {
            WriteId(value);
        }

        public override void WriteSoftPointerId(ObjectId value)
        {
            WriteId(value);
        }

        public override void WriteHardOwnershipId(ObjectId value)
        {
            WriteId(value);
        }

        public override void WriteHardPointerId(ObjectId value)
        {
            WriteId(value);
        }

        #region Unimplemented methods and properties

        public override ErrorStatus FilerStatus { get; set; }

        public override FilerType FilerType
        {
            // Reports this filer as an id filer to the objects writing into it.
            get { return FilerType.IdFiler; }
        }

        /// <summary>
        /// Position is always 0 and Seek does nothing, since no data is stored by position.
        /// </summary>
        public override long Position
        {
            get { return 0; }
        }

        /// <summary>
        /// FileObject only writes into this filer. Each Read override returns a zero, empty or
        /// ObjectId.Null default, and ReadBytes leaves the buffer untouched.
        /// </summary>
        public override nint ReadAddress()
        {
            return 0;
        }

        public override byte[] ReadBinaryChunk()
        {
            return new byte[0];
        }

        public override bool ReadBoolean()
        {
            return false;
        }

        public override byte ReadByte()
        {
            return 0;
        }

        public override void ReadBytes(byte[] value)
        {
        }

        public override double ReadDouble()
        {
            return 0.0;
        }

        public override Handle ReadHandle()
        {
            return new Handle();
        }

        public override ObjectId ReadHardOwnershipId()
        {
            return ObjectId.Null;
        }

        public override ObjectId ReadHardPointerId()
        {
            return ObjectId.Null;
        }

        public override short ReadInt16()
        {
            return 0;
        }

        public override int ReadInt32()
        {
            return 0;
        }

        public override long ReadInt64()
        {
            return 0;
        }

        public override Point2d ReadPoint2d()
        {
            return new Point2d();
        }

        public override Point3d ReadPoint3d()
        {
            return new Point3d();
        }

        public override Scale3d ReadScale3d()
        {
            return new Scale3d();
        }

        public override ObjectId ReadSoftOwnershipId()
        {
            return ObjectId.Null;
        }

        public override ObjectId ReadSoftPointerId()
        {
            return ObjectId.Null;
        }

        public override string ReadString()
        {
            return string.Empty;
        }

        public override ushort ReadUInt16()
        {
            return 0;
        }

        public override uint ReadUInt32()
        {
            return 0;
        }

        public override ulong ReadUInt64()
        {
            return 0;
        }

        public override Vector2d ReadVector2d()
        {
            return new Vector2d();
        }

        public override Vector3d ReadVector3d()
        {
            return new Vector3d();
        }

        public override void ResetFilerStatus()
        {
        }

        public override void Seek(long offset, int method)
        {
        }

        /// <summary>
        /// Every non-id write is discarded, WriteHandle included, so only the four id overrides
        /// above feed the index.
        /// </summary>
        public override void WriteAddress(nint value)
        {
        }

        public override void WriteBinaryChunk(byte[] chunk)
        {
        }

        public override void WriteBoolean(bool value)
        {
        }

        public override void WriteByte(byte value)
        {
        }

        public override void WriteBytes(byte[] value)
        {
        }

        public override void WriteDouble(double value)
        {
        }

        public override void WriteHandle(Handle handle)
        {
        }

        public override void WriteInt16(short value)
        {
        }

        public override void WriteInt32(int value)
        {
        }

        public override void WriteInt64(long value)
        {
        }

        public override void WritePoint2d(Point2d value)
        {
        }

        public override void WritePoint3d(Point3d value)
        {
        }

        public override void WriteScale3d(Scale3d value)
        {
        }

        public override void WriteString(string value)
        {
        }

        public override void WriteUInt16(ushort value)
        {
        }

        public override void WriteUInt32(uint value)
        {
        }

        public override void WriteUInt64(ulong value)
        {
        }

        public override void WriteVector2d(Vector2d value)
        {
        }

        public override void WriteVector3d(Vector3d value)
        {
        }

        #endregion
    }
}
