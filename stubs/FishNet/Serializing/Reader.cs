// Stand-in for FishNet: Reader, which reads values from a byte buffer.
using System;
using System.Text;
using UnityEngine;

namespace FishNet.Serializing
{
    /// <summary>
    /// Reads little-endian values: bool and UInt8 one byte, Int32/Int64/Single fixed width,
    /// Vector3 three Singles, a string as an Int32 byte count (-1 for null) then UTF-8, an array
    /// as an Int32 count (-1 for null) then each element through GenericReader. Messages pass
    /// between server and clients as objects in this process, so nothing here is needed to
    /// deliver them.
    /// </summary>
    public class Reader
    {
        private readonly byte[] _buffer;
        private readonly int _end;

        static Reader()
        {
            if (GenericReader<bool>.Read == null) GenericReader<bool>.SetRead(reader => reader.ReadBoolean());
            if (GenericReader<byte>.Read == null) GenericReader<byte>.SetRead(reader => reader.ReadUInt8Unpacked());
            if (GenericReader<int>.Read == null) GenericReader<int>.SetRead(reader => reader.ReadInt32());
            if (GenericReader<long>.Read == null) GenericReader<long>.SetRead(reader => reader.ReadInt64());
            if (GenericReader<float>.Read == null) GenericReader<float>.SetRead(reader => reader.ReadSingle());
            if (GenericReader<string>.Read == null) GenericReader<string>.SetRead(reader => reader.ReadStringAllocated());
            if (GenericReader<Vector3>.Read == null) GenericReader<Vector3>.SetRead(reader => reader.ReadVector3());
        }

        public Reader(byte[] buffer)
        {
            _buffer = buffer ?? new byte[0];
            _end = _buffer.Length;
        }

        private int Position { get; set; }

        public bool ReadBoolean()
        {
            return ReadUInt8Unpacked() != 0;
        }

        public byte ReadUInt8Unpacked()
        {
            Require(1);
            return _buffer[Position++];
        }

        public int ReadInt32()
        {
            Require(4);
            int value = BitConverter.ToInt32(Slice(4), 0);
            Position += 4;
            return value;
        }

        public long ReadInt64()
        {
            Require(8);
            long value = BitConverter.ToInt64(Slice(8), 0);
            Position += 8;
            return value;
        }

        public float ReadSingle()
        {
            Require(4);
            float value = BitConverter.ToSingle(Slice(4), 0);
            Position += 4;
            return value;
        }

        public Vector3 ReadVector3()
        {
            float x = ReadSingle();
            float y = ReadSingle();
            float z = ReadSingle();
            return new Vector3(x, y, z);
        }

        public string ReadStringAllocated()
        {
            int length = ReadInt32();
            if (length < 0)
                return null;
            Require(length);
            string value = Encoding.UTF8.GetString(_buffer, Position, length);
            Position += length;
            return value;
        }

        public T[] ReadArrayAllocated<T>()
        {
            int count = ReadInt32();
            if (count < 0)
                return null;
            Func<Reader, T> read = GenericReader<T>.Read;
            if (read == null)
                throw new InvalidOperationException($"No reader is registered for {typeof(T).FullName}.");
            T[] result = new T[count];
            for (int i = 0; i < count; i++)
                result[i] = read(this);
            return result;
        }

        private void Require(int count)
        {
            if (count < 0 || Position + count > _end)
                throw new InvalidOperationException($"Read of {count} bytes at {Position} passes the end of the buffer ({_end} bytes).");
        }

        /// <summary>The next bytes in little-endian order, whatever the machine's order.</summary>
        private byte[] Slice(int count)
        {
            byte[] bytes = new byte[count];
            Array.Copy(_buffer, Position, bytes, 0, count);
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }
    }
}
