using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalvoTro
{
    // 一个 protobuf 字段：varint/定长的值在 Value，长度分隔的内容在 Bytes
    internal sealed class PbField
    {
        public int Field;
        public long Value;
        public byte[] Bytes;
    }

    // 最小的 protobuf 编解码，只有 ImSocket 用到的部分
    internal static class Pb
    {
        /// <summary>
        /// Reads every field in order. Input that ends inside a field, or has an unknown wire type,
        /// ends the parse with the fields read so far.
        /// </summary>
        public static List<PbField> Parse(byte[] data)
        {
            List<PbField> fields = new List<PbField>();
            int pos = 0;
            while (data != null && pos < data.Length)
            {
                ulong key;
                if (!ReadVarint(data, ref pos, out key))
                {
                    break;
                }
                PbField f = new PbField();
                f.Field = (int)(key >> 3);
                int wire = (int)(key & 7);
                if (wire == 0)
                {
                    ulong v;
                    if (!ReadVarint(data, ref pos, out v))
                    {
                        break;
                    }
                    f.Value = (long)v;
                }
                else if (wire == 1 || wire == 5)
                {
                    int size = wire == 1 ? 8 : 4;
                    if (data.Length - pos < size)
                    {
                        break;
                    }
                    for (int i = size - 1; i >= 0; i--)
                    {
                        f.Value = (f.Value << 8) | data[pos + i];
                    }
                    pos += size;
                }
                else if (wire == 2)
                {
                    ulong len;
                    if (!ReadVarint(data, ref pos, out len) || len > (ulong)(data.Length - pos))
                    {
                        break;
                    }
                    f.Bytes = new byte[len];
                    Buffer.BlockCopy(data, pos, f.Bytes, 0, (int)len);
                    pos += (int)len;
                }
                else
                {
                    break;
                }
                fields.Add(f);
            }
            return fields;
        }

        private static bool ReadVarint(byte[] data, ref int pos, out ulong value)
        {
            value = 0;
            for (int shift = 0; shift < 64 && pos < data.Length; shift += 7)
            {
                byte b = data[pos++];
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        // 同一字段出现多次时以最后一个为准
        private static PbField Last(List<PbField> fields, int field)
        {
            for (int i = fields.Count - 1; i >= 0; i--)
            {
                if (fields[i].Field == field)
                {
                    return fields[i];
                }
            }
            return null;
        }

        public static byte[] GetBytes(List<PbField> fields, int field)
        {
            PbField f = Last(fields, field);
            return f == null ? null : f.Bytes;
        }

        public static string GetString(List<PbField> fields, int field)
        {
            byte[] bytes = GetBytes(fields, field);
            return bytes == null ? string.Empty : Encoding.UTF8.GetString(bytes);
        }

        public static long GetInt(List<PbField> fields, int field)
        {
            PbField f = Last(fields, field);
            return f == null ? 0 : f.Value;
        }

        public static byte[] Build(Action<MemoryStream> write)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                write(ms);
                return ms.ToArray();
            }
        }

        public static void WriteInt(MemoryStream ms, int field, long value)
        {
            WriteVarint(ms, (ulong)field << 3);
            WriteVarint(ms, (ulong)value);
        }

        public static void WriteString(MemoryStream ms, int field, string value)
        {
            WriteBytes(ms, field, Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        public static void WriteBytes(MemoryStream ms, int field, byte[] value)
        {
            byte[] bytes = value ?? new byte[0];
            WriteVarint(ms, ((ulong)field << 3) | 2);
            WriteVarint(ms, (ulong)bytes.Length);
            ms.Write(bytes, 0, bytes.Length);
        }

        private static void WriteVarint(MemoryStream ms, ulong value)
        {
            while (value >= 0x80)
            {
                ms.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            ms.WriteByte((byte)value);
        }
    }
}
