/*
 * Builds the worksheet stream first, collecting distinct cell strings into a list whose indexes
 * the LABELSST cells refer to. It then writes the globals (BOF, BOUNDSHEET, SST, EOF) in front of
 * that stream, because BOUNDSHEET must hold the byte offset where the sheet's BOF starts. Compound
 * then wraps the padded stream in a file made of a header, one FAT sector, one directory sector
 * and the stream's sectors.
 */
using System.Text;

namespace talriNix.Tests.Import;

/// <summary>
/// Writes an Excel 97-2003 (.xls) file as the legacy exports are: an OLE compound file with one "Workbook" stream in BIFF8,
/// one sheet, the header and text cells as LABELSST (shared strings), numbers as NUMBER. The stream is padded to 4096 bytes,
/// as Excel does, so it lies in ordinary 512-byte sectors.
/// </summary>
static class LegacyXls
{
    public static void Write(string path, string[] header, params object[][] rows)
    {
        var strings = new List<string>();
        // An equal string reuses its existing index, so repeated text is stored once in the SST.
        int Index(string s) { var i = strings.IndexOf(s); if (i < 0) { strings.Add(s); i = strings.Count - 1; } return i; }
        var sheet = new MemoryStream();
        Record(sheet, 0x0809, Bof(0x0010));
        var all = new[] { header.Cast<object>().ToArray() }.Concat(rows).ToList();
        for (int r = 0; r < all.Count; r++)
            for (int c = 0; c < all[r].Length; c++)
            {
                var cell = new MemoryStream(); var w = new BinaryWriter(cell);
                // Each cell body starts with the row, the column and format index 0; the header is
                // row 0.
                w.Write((ushort)r); w.Write((ushort)c); w.Write((ushort)0);
                if (all[r][c] is string s) { w.Write(Index(s)); Record(sheet, 0x00FD, cell.ToArray()); }
                else { w.Write(Convert.ToDouble(all[r][c])); Record(sheet, 0x0203, cell.ToArray()); }
            }
        Record(sheet, 0x000A, []);

        var sst = new MemoryStream(); var sw = new BinaryWriter(sst);
        // The total and unique string counts are both written as the list size.
        sw.Write(strings.Count); sw.Write(strings.Count);
        // Each string is its character count, flag 1 for uncompressed UTF-16, then the UTF-16
        // bytes; the SST is one record, so its body must fit the 16-bit length field.
        foreach (var s in strings) { sw.Write((ushort)s.Length); sw.Write((byte)1); sw.Write(Encoding.Unicode.GetBytes(s)); }
        var name = Encoding.Unicode.GetBytes("List1");
        // Offset of the sheet's BOF: BOF record 4 + 16, BOUNDSHEET header 4 plus body 8 + name (10
        // bytes for List1), SST header 4 plus body, EOF 4.
        int globals = 4 + 16 + 4 + 8 + name.Length + 4 + (int)sst.Length + 4;
        var book = new MemoryStream();
        Record(book, 0x0809, Bof(0x0005));
        var bs = new MemoryStream(); var bw = new BinaryWriter(bs);
        // BOUNDSHEET body: the sheet offset, visibility 0 and type 0, then name length 5 and flag
        // 1 before the UTF-16 name.
        bw.Write(globals); bw.Write((byte)0); bw.Write((byte)0); bw.Write((byte)5); bw.Write((byte)1); bw.Write(name);
        Record(book, 0x0085, bs.ToArray());
        Record(book, 0x00FC, sst.ToArray());
        Record(book, 0x000A, []);
        sheet.WriteTo(book);
        var workbook = book.ToArray();
        // Padding example: a 700-byte stream grows to 4096 bytes and a 5000-byte stream to 5120,
        // always a whole number of 512-byte sectors.
        Array.Resize(ref workbook, Math.Max(4096, (workbook.Length + 511) / 512 * 512));
        File.WriteAllBytes(path, Compound(workbook));
    }

    static byte[] Bof(ushort type)
    {
        var b = new byte[16];
        BitConverter.GetBytes((ushort)0x0600).CopyTo(b, 0); BitConverter.GetBytes(type).CopyTo(b, 2);
        return b;
    }

    static void Record(Stream s, ushort id, byte[] body)
    {
        var w = new BinaryWriter(s);
        w.Write(id); w.Write((ushort)body.Length); w.Write(body);
    }

    // After the 512-byte header: sector 0 holds the FAT, sector 1 the directory (root and "Workbook"), sectors 2.. the workbook stream.
    static byte[] Compound(byte[] workbook)
    {
        const uint free = 0xFFFFFFFF, end = 0xFFFFFFFE;
        // The 4096-byte minimum gives 8 stream sectors, and the file holds 3 + sectors blocks of
        // 512 bytes.
        int sectors = workbook.Length / 512;
        var file = new byte[512 * (3 + sectors)];
        void U16(int p, int v) => BitConverter.GetBytes((ushort)v).CopyTo(file, p);
        void U32(int p, uint v) => BitConverter.GetBytes(v).CopyTo(file, p);
        new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(file, 0);
        // Header fields of the compound file format: major version 3, sector shift 9 for 512-byte
        // sectors, mini sector shift 6, then one FAT sector, directory at sector 1, cutoff 4096,
        // no mini FAT and no DIFAT.
        U16(24, 0x3E); U16(26, 3); U16(28, 0xFFFE); U16(30, 9); U16(32, 6);
        U32(44, 1); U32(48, 1); U32(56, 4096); U32(60, end); U32(68, end);
        // Only the first of the 109 FAT slots in the header is used, and it points at sector 0.
        for (int i = 0; i < 109; i++) U32(76 + i * 4, i == 0 ? 0 : free);
        // FAT: sector 0 is marked as a FAT sector, sector 1 ends the directory chain, and the
        // stream chains 2→3→…→sectors+1, which ends; with 8 stream sectors that is 2..9. One FAT
        // sector maps 128 sectors, so the stream may span at most 126.
        for (int i = 0; i < 128; i++)
            U32(512 + i * 4, i == 0 ? 0xFFFFFFFD : i == 1 || i == sectors + 1 ? end : i < sectors + 1 ? (uint)i + 1 : free);
        void Entry(int n, string name, byte type, uint child, uint start, int size)
        {
            int p = 1024 + n * 128;
            Encoding.Unicode.GetBytes(name).CopyTo(file, p);
            // The name length is in bytes including the terminator, e.g. 18 for Workbook; byte 66
            // is the entry type and byte 67 the tree colour.
            U16(p + 64, (name.Length + 1) * 2); file[p + 66] = type; file[p + 67] = 1;
            U32(p + 68, free); U32(p + 72, free); U32(p + 76, child); U32(p + 116, start); U32(p + 120, (uint)size);
        }
        // The root has no mini stream, so its start is end-of-chain, and its child is entry 1, the
        // only stream.
        Entry(0, "Root Entry", 5, 1, end, 0);
        Entry(1, "Workbook", 2, free, 2, workbook.Length);
        // The remaining two 128-byte slots of the directory sector get free sibling and child
        // pointers.
        for (int n = 2; n < 4; n++) { U32(1024 + n * 128 + 68, free); U32(1024 + n * 128 + 72, free); U32(1024 + n * 128 + 76, free); }
        // 1536 is the start of sector 2, since sector n begins at 512 × (n + 1).
        workbook.CopyTo(file, 1536);
        return file;
    }
}
