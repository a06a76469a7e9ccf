using System;
using System.IO;
using System.Linq;
using SuperExt4Reader;

/// <summary>
/// Example: SuperExt4Reader.Example IMAGE... [PARTITION PATH]
/// Prints the partitions of an image (or of a set of chunk files, given in order); with a
/// partition and a path, lists that directory or writes that file to standard output.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        string[] images = args.TakeWhile(File.Exists).ToArray();
        string[] rest = args.Skip(images.Length).ToArray();
        if (images.Length == 0 || (rest.Length != 0 && rest.Length != 2))
        {
            Console.Error.WriteLine("usage: SuperExt4Reader.Example IMAGE... [PARTITION PATH]");
            return 2;
        }

        PartitionExplorer explorer = images.Length > 1 ? PartitionExplorer.OpenMultiChunk(images) : new PartitionExplorer(images[0]);
        if (rest.Length == 0)
        {
            foreach (PartitionInfo p in explorer.ListPartitions())
                Console.WriteLine($"{p.Name,-16} {p.FileSystem,-8} {p.Size,12} extents={p.NumExtents} {p.Notes}");
            return 0;
        }

        PartitionFsEntry entry = explorer.GetEntryInfo(rest[0], rest[1]);
        if (entry == null)
        {
            Console.Error.WriteLine("Not found: " + rest[1]);
            return 1;
        }
        if (entry.IsDirectory)
        {
            foreach (PartitionFsEntry e in explorer.ListDirectory(rest[0], rest[1]))
                Console.WriteLine($"{e.TypeLabel,-5} {e.Size,10} {e.Name}");
            return 0;
        }

        byte[] data = explorer.ReadFile(rest[0], rest[1]);
        if (data == null)
        {
            Console.Error.WriteLine("Cannot read: " + rest[1]);
            return 1;
        }
        using (Stream stdout = Console.OpenStandardOutput())
            stdout.Write(data, 0, data.Length);
        return 0;
    }
}
