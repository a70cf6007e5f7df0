using System.Text;
using static System.Buffers.Binary.BinaryPrimitives;

namespace MapExplorer.Core.Nbt;

public sealed class NbtCompound : Dictionary<string, object>;

public sealed class NbtList : List<object>
{
    public byte ElementType;
}

public static class NbtIo
{
    public static NbtCompound Read(Stream s)
    {
        var r = new BinaryReader(s);
        r.ReadByte();
        Tag(r, 8);
        return (NbtCompound)Tag(r, 10);
    }

    public static void Write(Stream s, NbtCompound root)
    {
        var w = new BinaryWriter(s);
        w.Write((byte)10);
        Tag(w, "");
        Tag(w, root);
        w.Flush();
    }

    static int I32(BinaryReader r) => ReverseEndianness(r.ReadInt32());
    static long I64(BinaryReader r) => ReverseEndianness(r.ReadInt64());

    static object Tag(BinaryReader r, byte t)
    {
        switch (t)
        {
            case 1: return r.ReadSByte();
            case 2: return ReverseEndianness(r.ReadInt16());
            case 3: return I32(r);
            case 4: return I64(r);
            case 5: return BitConverter.Int32BitsToSingle(I32(r));
            case 6: return BitConverter.Int64BitsToDouble(I64(r));
            case 7: return r.ReadBytes(I32(r));
            case 8: return Encoding.UTF8.GetString(r.ReadBytes(ReverseEndianness(r.ReadUInt16())));
            case 9:
                var l = new NbtList { ElementType = r.ReadByte() };
                for (int i = I32(r); i > 0; i--) l.Add(Tag(r, l.ElementType));
                return l;
            case 10:
                var c = new NbtCompound();
                for (byte e; (e = r.ReadByte()) != 0;) c[(string)Tag(r, 8)] = Tag(r, e);
                return c;
            case 11: return new int[I32(r)].Select(_ => I32(r)).ToArray();
            case 12: return new long[I32(r)].Select(_ => I64(r)).ToArray();
            default: throw new InvalidDataException();
        }
    }

    static void Tag(BinaryWriter w, object v)
    {
        switch (v)
        {
            case sbyte x: w.Write(x); break;
            case short x: w.Write(ReverseEndianness(x)); break;
            case int x: w.Write(ReverseEndianness(x)); break;
            case long x: w.Write(ReverseEndianness(x)); break;
            case float x: Tag(w, BitConverter.SingleToInt32Bits(x)); break;
            case double x: Tag(w, BitConverter.DoubleToInt64Bits(x)); break;
            case byte[] a: Tag(w, a.Length); w.Write(a); break;
            case string s:
                var b = Encoding.UTF8.GetBytes(s);
                Tag(w, (short)b.Length);
                w.Write(b);
                break;
            case NbtCompound c:
                foreach (var (k, e) in c)
                {
                    w.Write((byte)(e switch { sbyte => 1, short => 2, int => 3, long => 4, float => 5, double => 6,
                        byte[] => 7, string => 8, NbtList => 9, NbtCompound => 10, int[] => 11, _ => 12 }));
                    Tag(w, k);
                    Tag(w, e);
                }
                w.Write((byte)0);
                break;
            case System.Collections.IList a:
                if (a is NbtList l) w.Write(l.ElementType);
                Tag(w, a.Count);
                foreach (var e in a) Tag(w, e);
                break;
        }
    }
}
