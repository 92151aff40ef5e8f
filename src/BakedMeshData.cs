/*
 * Reads a gzip-compressed binary file into a list of mesh records, each holding four byte
 * attributes and a flat array of vertex floats. Read checks a fixed header and version, then
 * validates each record's attribute ranges and vertex count. It streams the float payload through
 * one reused 64 KiB buffer, and rejects non-finite values and any bytes left after the last
 * record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ValdeLin.BoneSpire
{
    public sealed class BakedMeshData
    {
        public byte Tier;
        public byte Material;
        public byte Kind;
        public byte Fill;
        // Six floats per vertex: position followed by normal.
        public float[] Vertices;
        public int VertexCount { get { return Vertices.Length / 6; } }

        public static List<BakedMeshData> Read(string path)
        {
            using (var source = File.OpenRead(path))
            using (var gzip = new GZipStream(source, CompressionMode.Decompress))
            using (var reader = new BinaryReader(gzip))
            {
                if (new string(reader.ReadChars(4)) != "BSMD" || reader.ReadByte() != 1)
                {
                    throw new InvalidDataException("Invalid Bone Spire mesh header: " + path);
                }
                // Three bytes after the version are skipped; ReadBytes returns a shorter array
                // instead of throwing at end of stream, hence the length check.
                if (reader.ReadBytes(3).Length != 3) { throw new EndOfStreamException(); }
                int count = reader.ReadInt32();
                int totalVertices = 0;
                if (count < 1 || count > 1024)
                {
                    throw new InvalidDataException("Invalid mesh count");
                }
                var result = new List<BakedMeshData>(count);
                var bytes = new byte[64 * 1024];
                for (int item = 0; item < count; item++)
                {
                    var data = new BakedMeshData
                    {
                        Tier = reader.ReadByte(),
                        Material = reader.ReadByte(),
                        Kind = reader.ReadByte(),
                        Fill = reader.ReadByte()
                    };
                    int vertices = reader.ReadInt32();
                    // Each record must hold whole triangles (a multiple of three vertices, at
                    // least one) and attributes within fixed ranges; one bad record aborts the
                    // whole file.
                    if (vertices < 3 || vertices > 4000000 || vertices % 3 != 0 ||
                        data.Tier > 20 || data.Material > 8 || data.Kind > 3 || data.Fill > 100)
                    {
                        throw new InvalidDataException("Invalid mesh record " + item);
                    }
                    // checked makes an overflow throw instead of wrapping; the running total caps
                    // all records of one file at five million vertices combined.
                    totalVertices = checked(totalVertices + vertices);
                    if (totalVertices > 5000000) { throw new InvalidDataException("Mesh vertex budget exceeded"); }
                    data.Vertices = new float[checked(vertices * 6)];
                    // Example: 3 vertices give 18 floats and 72 bytes, read in one pass; 4,000,000
                    // vertices give 96,000,000 bytes, read as 1,465 chunks, the last of 55,296
                    // bytes.
                    int byteCount = checked(data.Vertices.Length * sizeof(float));
                    int copied = 0;
                    while (copied < byteCount)
                    {
                        int size = Math.Min(bytes.Length, byteCount - copied);
                        int read = 0;
                        // A stream read may return fewer bytes than asked, so this loops until the
                        // chunk is full; zero means the file ended early.
                        while (read < size)
                        {
                            int step = reader.Read(bytes, read, size - read);
                            if (step == 0) { throw new EndOfStreamException(); }
                            read += step;
                        }
                        // Floats are stored little-endian and reversed per 4-byte group on
                        // big-endian hosts; the buffer size and byteCount are both multiples of
                        // four, so no group straddles two chunks.
                        if (!BitConverter.IsLittleEndian)
                        {
                            for (int convert = 0; convert < size; convert += sizeof(float))
                            {
                                Array.Reverse(bytes, convert, sizeof(float));
                            }
                        }
                        Buffer.BlockCopy(bytes, 0, data.Vertices, copied, size);
                        copied += size;
                    }
                    foreach (float value in data.Vertices)
                    {
                        if (float.IsNaN(value) || float.IsInfinity(value))
                        {
                            throw new InvalidDataException("Non-finite mesh coordinate");
                        }
                    }
                    result.Add(data);
                }
                if (gzip.ReadByte() != -1)
                {
                    throw new InvalidDataException("Unexpected trailing mesh data");
                }
                return result;
            }
        }
    }
}
