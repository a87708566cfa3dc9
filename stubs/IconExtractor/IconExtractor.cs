// Stand-in for the outside icon library that the game scanner calls: reads the icon groups
// (RT_GROUP_ICON) of a Windows executable's resources and builds an Icon from one of them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

public class IconExtractor : IDisposable
{
    private const int RT_ICON = 3;
    private const int RT_GROUP_ICON = 14;

    private readonly byte[] image;
    private readonly List<Tuple<uint, int, int>> sectionRanges = new List<Tuple<uint, int, int>>();
    private readonly int resourceOffset = -1;

    /// <summary>Reads the file; one without PE resources has no icons.</summary>
    public IconExtractor(string fileName)
    {
        image = File.ReadAllBytes(fileName);
        if (image.Length < 0x40 || image[0] != 'M' || image[1] != 'Z')
        {
            throw new ArgumentException("Not a Windows executable: " + fileName);
        }
        int pe = BitConverter.ToInt32(image, 0x3C);
        if (pe + 24 > image.Length || BitConverter.ToUInt32(image, pe) != 0x4550)
        {
            throw new ArgumentException("Not a Windows executable: " + fileName);
        }
        int sectionCount = BitConverter.ToUInt16(image, pe + 6);
        int optionalHeader = pe + 24;
        int optionalSize = BitConverter.ToUInt16(image, pe + 20);
        bool pe32Plus = BitConverter.ToUInt16(image, optionalHeader) == 0x20B;
        uint resourceRva = BitConverter.ToUInt32(image, optionalHeader + (pe32Plus ? 112 : 96) + 2 * 8);
        int sectionTable = optionalHeader + optionalSize;
        for (int i = 0; i < sectionCount; i++)
        {
            int s = sectionTable + i * 40;
            uint virtualAddress = BitConverter.ToUInt32(image, s + 12);
            int rawSize = BitConverter.ToInt32(image, s + 16);
            int rawPointer = BitConverter.ToInt32(image, s + 20);
            uint virtualSize = Math.Max(BitConverter.ToUInt32(image, s + 8), (uint)rawSize);
            sectionRanges.Add(Tuple.Create(virtualAddress, (int)virtualSize, rawPointer));
        }
        if (resourceRva != 0)
        {
            resourceOffset = RvaToOffset(resourceRva);
        }
    }

    /// <summary>The icon group at this index, with all of its images.</summary>
    public Icon GetIcon(int index)
    {
        List<byte[]> groups = Entries(RT_GROUP_ICON);
        if (index < 0 || index >= groups.Count)
        {
            throw new ArgumentOutOfRangeException("index");
        }
        byte[] group = groups[index];
        int count = BitConverter.ToUInt16(group, 4);
        var icons = new Dictionary<int, byte[]>();
        foreach (var entry in EntriesById(RT_ICON))
        {
            icons[entry.Key] = entry.Value;
        }

        using (var ico = new MemoryStream())
        using (var writer = new BinaryWriter(ico))
        {
            var images = new List<byte[]>();
            for (int i = 0; i < count; i++)
            {
                byte[] data;
                icons.TryGetValue(BitConverter.ToUInt16(group, 6 + i * 14 + 12), out data);
                images.Add(data ?? new byte[0]);
            }
            writer.Write((ushort)0);
            writer.Write((ushort)1);
            writer.Write((ushort)count);
            int offset = 6 + 16 * count;
            for (int i = 0; i < count; i++)
            {
                writer.Write(group, 6 + i * 14, 8);
                writer.Write(images[i].Length);
                writer.Write(offset);
                offset += images[i].Length;
            }
            foreach (byte[] data in images)
            {
                writer.Write(data);
            }
            writer.Flush();
            ico.Position = 0;
            return new Icon(ico);
        }
    }

    public void Dispose()
    {
    }

    private int RvaToOffset(uint rva)
    {
        foreach (var section in sectionRanges)
        {
            if (rva >= section.Item1 && rva < section.Item1 + section.Item2)
            {
                return (int)(rva - section.Item1) + section.Item3;
            }
        }
        throw new InvalidDataException("Resource outside every section");
    }

    private List<byte[]> Entries(int type)
    {
        var result = new List<byte[]>();
        foreach (var entry in EntriesById(type))
        {
            result.Add(entry.Value);
        }
        return result;
    }

    /// <summary>The first language's data of each resource of this type, in directory order.</summary>
    private List<KeyValuePair<int, byte[]>> EntriesById(int type)
    {
        var result = new List<KeyValuePair<int, byte[]>>();
        if (resourceOffset < 0)
        {
            return result;
        }
        foreach (var typeEntry in DirectoryEntries(resourceOffset))
        {
            if (typeEntry.Key != type || !IsDirectory(typeEntry.Value))
            {
                continue;
            }
            foreach (var nameEntry in DirectoryEntries(resourceOffset + (int)(typeEntry.Value & 0x7FFFFFFF)))
            {
                uint target = nameEntry.Value;
                while (IsDirectory(target))
                {
                    target = DirectoryEntries(resourceOffset + (int)(target & 0x7FFFFFFF))[0].Value;
                }
                int dataEntry = resourceOffset + (int)target;
                int offset = RvaToOffset(BitConverter.ToUInt32(image, dataEntry));
                byte[] data = new byte[BitConverter.ToInt32(image, dataEntry + 4)];
                Array.Copy(image, offset, data, 0, data.Length);
                result.Add(new KeyValuePair<int, byte[]>(nameEntry.Key, data));
            }
        }
        return result;
    }

    private static bool IsDirectory(uint offset)
    {
        return (offset & 0x80000000) != 0;
    }

    /// <summary>Named entries (id -1) come before numbered ones, as in the directory.</summary>
    private List<KeyValuePair<int, uint>> DirectoryEntries(int directory)
    {
        int count = BitConverter.ToUInt16(image, directory + 12) + BitConverter.ToUInt16(image, directory + 14);
        var entries = new List<KeyValuePair<int, uint>>();
        for (int i = 0; i < count; i++)
        {
            int entry = directory + 16 + i * 8;
            uint name = BitConverter.ToUInt32(image, entry);
            entries.Add(new KeyValuePair<int, uint>((name & 0x80000000) != 0 ? -1 : (int)name, BitConverter.ToUInt32(image, entry + 4)));
        }
        return entries;
    }
}
