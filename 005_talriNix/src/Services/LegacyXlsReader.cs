/*
 * Reads the first worksheet of an old binary .xls file into a DataTable without Office components.
 * ReadFirstSheet loads the whole file and hands it to CompoundFile, which rebuilds the OLE
 * compound-file allocation tables and directory so a named stream can be pulled out as one byte
 * array. The Workbook (or Book) stream then goes to BiffWorkbook. It first scans the globals
 * records for sheet entries and the shared string table, then walks the chosen sheet's cell
 * records into a sparse row/column map. ToDataTable turns that map into columns named from the
 * first non-blank row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace talriNix.Services
{
    /// <summary>
    /// Namjerno minimalan OLE/CFB + BIFF8 reader za stare .xls fajlove.
    /// Ne zavisi od Excel/Office COM komponenti i vraća prvi radni list kao DataTable.
    /// Podržava najčešće Excel 97-2003 cell recorde: LABELSST/SST i osnovne NUMBER/RK/LABEL/BOOL.
    /// </summary>
    public static class LegacyXlsReader
    {
        private const uint FREESECT = 0xFFFFFFFF;
        private const uint ENDOFCHAIN = 0xFFFFFFFE;

        public static DataTable ReadFirstSheet(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Legacy Excel fajl nije pronađen.", path);
            // FileShare.ReadWrite | FileShare.Delete lets the file be read even while another
            // process holds it open for writing or deletion.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var cfb = new CompoundFile(fs);
            // Falls back to the older Book stream name when no Workbook stream exists.
            var wb = cfb.ReadStream("Workbook") ?? cfb.ReadStream("Book") ?? throw new InvalidOperationException("U .xls fajlu nije pronađen Workbook stream.");
            return BiffWorkbook.ReadFirstSheet(wb);
        }

        /// <summary>
        /// Type 2 marks a stream and type 5 the root entry. StartSector and Size locate the entry's
        /// data in the normal or mini chain.
        /// </summary>
        private sealed record DirectoryEntry(string Name, byte Type, uint StartSector, ulong Size);

        /// <summary>
        /// Holds the whole file in memory, so every sector read is an array copy rather than a
        /// seek.
        /// </summary>
        private sealed class CompoundFile
        {
            private readonly byte[] _file;
            private readonly int _sectorSize;
            private readonly int _miniSectorSize;
            private readonly uint _miniCutoff;
            private readonly uint[] _fat;
            private readonly uint[] _miniFat;
            private readonly byte[] _miniStream;
            private readonly List<DirectoryEntry> _dir = new();

            public CompoundFile(Stream input)
            {
                using var ms = new MemoryStream();
                input.CopyTo(ms);
                _file = ms.ToArray();
                // Files shorter than one 512-byte header, or without the fixed eight-byte
                // compound-file signature, are rejected before any header field is read.
                if (_file.Length < 512 || !_file.Take(8).SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }))
                    throw new InvalidOperationException("Fajl nije Excel 97-2003 OLE/BIFF .xls format.");

                // Sector sizes are stored as powers of two; a shift of 9 gives 512-byte sectors
                // and a mini shift of 6 gives 64-byte mini sectors.
                _sectorSize = 1 << U16(30);
                _miniSectorSize = 1 << U16(32);
                uint numFat = U32(44), firstDir = U32(48);
                _miniCutoff = U32(56);
                uint firstMini = U32(60), numMini = U32(64);
                uint firstDifat = U32(68), numDifat = U32(72);

                var fatSectors = new List<uint>();
                // The header itself lists up to 109 FAT sector ids from offset 76. Free and end
                // markers are skipped, and collection stops once numFat ids are known.
                for (int i = 0; i < 109 && fatSectors.Count < numFat; i++)
                {
                    uint sid = U32(76 + i * 4);
                    if (sid != FREESECT && sid != ENDOFCHAIN) fatSectors.Add(sid);
                }
                uint difat = firstDifat;
                // Any further FAT sector ids live in DIFAT sectors. Every slot but the last holds
                // an id, and the last 4 bytes link to the next DIFAT sector; with 512-byte sectors
                // that is 127 ids plus the link.
                for (uint n = 0; n < numDifat && difat != ENDOFCHAIN && difat != FREESECT && fatSectors.Count < numFat; n++)
                {
                    var sec = Sector(difat);
                    int entries = (_sectorSize / 4) - 1;
                    for (int i = 0; i < entries && fatSectors.Count < numFat; i++)
                    {
                        uint sid = BitConverter.ToUInt32(sec, i * 4);
                        if (sid != FREESECT && sid != ENDOFCHAIN) fatSectors.Add(sid);
                    }
                    difat = BitConverter.ToUInt32(sec, entries * 4);
                }

                // Concatenating the FAT sectors gives one table where _fat[n] is the sector
                // following sector n in its chain.
                var fat = new List<uint>();
                foreach (var sid in fatSectors)
                {
                    var sec = Sector(sid);
                    for (int i = 0; i + 4 <= sec.Length; i += 4) fat.Add(BitConverter.ToUInt32(sec, i));
                }
                _fat = fat.ToArray();

                // The directory stream has no stored length, so it is read until its chain ends.
                var dirStream = ReadNormalChain(firstDir, long.MaxValue);
                // Each directory entry is 128 bytes; a trailing partial entry is ignored.
                for (int p = 0; p + 128 <= dirStream.Length; p += 128)
                {
                    ushort nameLen = BitConverter.ToUInt16(dirStream, p + 64);
                    // The name length is in bytes and includes the 2-byte terminator, so
                    // "Workbook" has length 18 and 16 bytes are decoded.
                    string name = nameLen >= 2 ? Encoding.Unicode.GetString(dirStream, p, Math.Min(nameLen - 2, 64)) : "";
                    byte type = dirStream[p + 66];
                    uint start = BitConverter.ToUInt32(dirStream, p + 116);
                    ulong size = BitConverter.ToUInt64(dirStream, p + 120);
                    _dir.Add(new DirectoryEntry(name, type, start, size));
                }

                var root = _dir.FirstOrDefault(x => x.Type == 5);
                // The root entry's chain is the mini stream that holds all small streams. If there
                // is no root, or it starts at end of chain, the mini stream stays empty and its
                // length is capped at int.MaxValue.
                _miniStream = root == null || root.StartSector == ENDOFCHAIN ? Array.Empty<byte>() : ReadNormalChain(root.StartSector, (long)Math.Min(root.Size, int.MaxValue));

                // The mini FAT is only built when the header names a start sector and a non-zero
                // sector count; otherwise it is empty.
                if (firstMini != ENDOFCHAIN && firstMini != FREESECT && numMini > 0)
                {
                    var mf = ReadNormalChain(firstMini, numMini * _sectorSize);
                    var miniFat = new uint[mf.Length / 4];
                    for (int i = 0; i < miniFat.Length; i++) miniFat[i] = BitConverter.ToUInt32(mf, i * 4);
                    _miniFat = miniFat;
                }
                else _miniFat = Array.Empty<uint>();
            }

            public byte[] ReadStream(string name)
            {
                // Matches stream entries only, ignoring case. Returns null when absent so the
                // caller can try another name.
                var e = _dir.FirstOrDefault(x => x.Type == 2 && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (e == null) return null;
                if (e.Size == 0) return Array.Empty<byte>();
                // Streams smaller than the header's cutoff are stored in mini sectors; all others
                // use normal sectors.
                return e.Size < _miniCutoff ? ReadMiniChain(e.StartSector, (long)e.Size) : ReadNormalChain(e.StartSector, (long)e.Size);
            }

            /// <summary>
            /// Follows the FAT from start and appends sectors until maxBytes is reached. The last
            /// sector is trimmed, so a 1000-byte stream in 512-byte sectors takes 512 and then 488
            /// bytes.
            /// </summary>
            private byte[] ReadNormalChain(uint start, long maxBytes)
            {
                if (start == ENDOFCHAIN || start == FREESECT) return Array.Empty<byte>();
                using var ms = new MemoryStream();
                var seen = new HashSet<uint>();
                // The seen set ends the walk on a repeated sector, so a looping chain cannot run
                // forever. An id beyond the FAT also ends it quietly.
                for (uint cur = start; cur != ENDOFCHAIN && cur != FREESECT && cur < _fat.Length && seen.Add(cur) && ms.Length < maxBytes; cur = _fat[cur])
                {
                    var b = Sector(cur);
                    int take = (int)Math.Min(b.Length, maxBytes - ms.Length);
                    ms.Write(b, 0, take);
                }
                return ms.ToArray();
            }

            /// <summary>
            /// Same walk as ReadNormalChain but through the mini FAT. Mini sector n sits at n times
            /// the mini sector size inside _miniStream, so sector 3 of 64 bytes starts at 192.
            /// </summary>
            private byte[] ReadMiniChain(uint start, long maxBytes)
            {
                using var ms = new MemoryStream();
                var seen = new HashSet<uint>();
                for (uint cur = start; cur != ENDOFCHAIN && cur != FREESECT && cur < _miniFat.Length && seen.Add(cur) && ms.Length < maxBytes; cur = _miniFat[cur])
                {
                    long off = cur * _miniSectorSize;
                    // An offset past the end of the mini stream stops the read and returns what
                    // was gathered so far.
                    if (off < 0 || off >= _miniStream.Length) break;
                    int take = (int)Math.Min(Math.Min(_miniSectorSize, _miniStream.Length - off), maxBytes - ms.Length);
                    ms.Write(_miniStream, (int)off, take);
                }
                return ms.ToArray();
            }

            private byte[] Sector(uint sector)
            {
                // Sectors are numbered from just after the 512-byte header, so with 512-byte
                // sectors sector 0 starts at offset 512. A sector running past the file end throws
                // rather than returning a short buffer.
                long off = 512L + sector * _sectorSize;
                if (off < 0 || off + _sectorSize > _file.Length) throw new InvalidOperationException("Neispravan OLE sektor u .xls fajlu.");
                var b = new byte[_sectorSize];
                Buffer.BlockCopy(_file, (int)off, b, 0, _sectorSize);
                return b;
            }
            private ushort U16(int p) => BitConverter.ToUInt16(_file, p);
            private uint U32(int p) => BitConverter.ToUInt32(_file, p);
        }

        private static class BiffWorkbook
        {
            private const ushort BOF = 0x0809, EOF = 0x000A, BOUNDSHEET = 0x0085, SST = 0x00FC, CONTINUE = 0x003C;
            private const ushort LABELSST = 0x00FD, LABEL = 0x0204, NUMBER = 0x0203, RK = 0x027E, MULRK = 0x00BD, INTEGER = 0x0202, BOOLERR = 0x0205, FORMULA = 0x0006, STRING = 0x0207;
            // BIFF8 (Excel 97-2003) radni list ima najviše 256 kolona (0..255).
            private const int MAXCOL = 0xFF;

            /// <summary>
            /// Each BIFF record is a 2-byte id and a 2-byte length followed by its data. A record
            /// whose length runs past the stream end stops the scan.
            /// </summary>
            public static DataTable ReadFirstSheet(byte[] wb)
            {
                var sstSegments = new List<byte[]>();
                var sheets = new List<(uint Offset, string Name, byte Type)>();
                int pos = 0;
                while (pos + 4 <= wb.Length)
                {
                    ushort id = BitConverter.ToUInt16(wb, pos), len = BitConverter.ToUInt16(wb, pos + 2); int p = pos + 4;
                    if (p + len > wb.Length) break;
                    if (id == BOUNDSHEET && len >= 8)
                    {
                        // BOUNDSHEET gives the absolute stream offset of the sheet's BOF, the
                        // sheet type at byte 5, and the name's character count and compression
                        // flag. The name length is clamped to the record.
                        uint off = U32(wb, p); byte type = wb[p + 5]; int n = wb[p + 6]; bool high = (wb[p + 7] & 1) != 0;
                        int raw = p + 8; int bytes = Math.Min(high ? n * 2 : n, Math.Max(0, p + len - raw));
                        string name = high ? Encoding.Unicode.GetString(wb, raw, bytes) : DecodeCompressed(wb, raw, bytes);
                        sheets.Add((off, name, type));
                    }
                    else if (id == SST)
                    {
                        // The string table may overflow into the CONTINUE records that follow it,
                        // so each part is kept as its own segment. The boundaries matter for
                        // decoding strings split across them.
                        sstSegments.Add(Slice(wb, p, len)); int q = p + len;
                        while (q + 4 <= wb.Length && BitConverter.ToUInt16(wb, q) == CONTINUE)
                        {
                            ushort l2 = BitConverter.ToUInt16(wb, q + 2); if (q + 4 + l2 > wb.Length) break;
                            sstSegments.Add(Slice(wb, q + 4, l2)); q += 4 + l2;
                        }
                    }
                    pos = p + len;
                    // The first EOF after at least one sheet entry ends the globals section, so
                    // records of the sheets themselves are not scanned here.
                    if (id == EOF && sheets.Count > 0) break;
                }

                var sst = ParseSst(sstSegments);
                var first = sheets.FirstOrDefault(x => x.Type == 0);
                // If no entry has type 0, the default tuple has Offset 0 and the first listed
                // sheet is used instead.
                if (first.Offset == 0 && sheets.Count > 0) first = sheets[0];
                if (sheets.Count == 0 || first.Offset >= wb.Length) throw new InvalidOperationException("U .xls fajlu nije pronađen radni list.");

                // Cells are stored sparsely. maxRow and maxCol track the extent that ToDataTable
                // will fill.
                var cells = new Dictionary<(int r, int c), object>();
                int maxRow = -1, maxCol = -1;
                pos = (int)first.Offset;
                while (pos + 4 <= wb.Length)
                {
                    ushort id = BitConverter.ToUInt16(wb, pos), len = BitConverter.ToUInt16(wb, pos + 2); int p = pos + 4;
                    // The sheet is read from its own BOF until its EOF.
                    if (p + len > wb.Length || id == EOF) break;
                    switch (id)
                    {
                        case LABELSST when len >= 10:
                            {
                                int r = U16(wb, p), c = U16(wb, p + 2);
                                uint idx = U32(wb, p + 6);
                                // An index outside the string table yields an empty string instead
                                // of throwing.
                                Put(r, c, idx < sst.Count ? sst[(int)idx] : "", cells, ref maxRow, ref maxCol);
                                break;
                            }
                        case LABEL when len >= 8:
                            {
                                int r = U16(wb, p), c = U16(wb, p + 2);
                                int cch = U16(wb, p + 6);
                                bool high = len > 8 && (wb[p + 8] & 1) != 0;
                                // Byte 8 is the compression flag and characters start at byte 9.
                                // The byte count is clamped to what the record holds.
                                int n = Math.Min(high ? cch * 2 : cch, Math.Max(0, len - 9));
                                Put(r, c, high ? Encoding.Unicode.GetString(wb, p + 9, n) : DecodeCompressed(wb, p + 9, n), cells, ref maxRow, ref maxCol);
                                break;
                            }
                        case NUMBER when len >= 14:
                            {
                                int r = U16(wb, p), c = U16(wb, p + 2);
                                double d = BitConverter.ToDouble(wb, p + 6);
                                Put(r, c, d, cells, ref maxRow, ref maxCol);
                                break;
                            }
                        case RK when len >= 10:
                            {
                                int r = U16(wb, p), c = U16(wb, p + 2);
                                double d = DecodeRk(U32(wb, p + 6));
                                Put(r, c, d, cells, ref maxRow, ref maxCol);
                                break;
                            }
                        case MULRK when len >= 12:
                            {
                                int r = U16(wb, p), firstCol = U16(wb, p + 2);
                                // MULRK holds row and first column, then one 6-byte entry (format
                                // index plus RK value) per cell, and a trailing last-column field.
                                // A 24-byte record gives (24 - 6) / 6 = 3 cells.
                                int count = (len - 6) / 6;
                                for (int i = 0; i < count; i++)
                                    Put(r, firstCol + i, DecodeRk(U32(wb, p + 6 + i * 6)), cells, ref maxRow, ref maxCol);
                                break;
                            }
                        case INTEGER when len >= 9:
                            {
                                int r = U16(wb, p), c = U16(wb, p + 2);
                                Put(r, c, (double)U16(wb, p + 7), cells, ref maxRow, ref maxCol);
                                break;
                            }
                        case BOOLERR when len >= 8:
                            {
                                int r = U16(wb, p), c = U16(wb, p + 2);
                                bool err = wb[p + 7] != 0;
                                // Byte 7 chooses between a boolean value and an error code. Errors
                                // become text such as "#ERR" followed by the code in byte 6.
                                Put(r, c, err ? "#ERR" + wb[p + 6] : wb[p + 6] != 0, cells, ref maxRow, ref maxCol);
                                break;
                            }
                        // The result's last two bytes both being 0xFF mark a non-numeric result,
                        // and such cells are left out.
                        case FORMULA when len >= 14:
                            {
                                int r = U16(wb, p), c = U16(wb, p + 2);
                                // Numerički rezultat iz formule. String/formula iz prethodnog STRING recorda se ovdje ne miješa.
                                if (wb[p + 12] != 0xFF || wb[p + 13] != 0xFF)
                                    Put(r, c, BitConverter.ToDouble(wb, p + 6), cells, ref maxRow, ref maxCol);
                                break;
                            }
                    }
                    pos = p + len;
                }
                return ToDataTable(cells, maxRow, maxCol, string.IsNullOrWhiteSpace(first.Name) ? "Sheet1" : first.Name);
            }

            /// <summary>
            /// Produces an empty table when no cells were stored or when every row is blank.
            /// </summary>
            private static DataTable ToDataTable(Dictionary<(int r, int c), object> cells, int maxRow, int maxCol, string sheetName)
            {
                var dt = new DataTable(sheetName);
                if (maxRow < 0 || maxCol < 0) return dt;
                int headerRow = 0;
                while (headerRow <= maxRow && !Enumerable.Range(0, maxCol + 1).Any(c => cells.TryGetValue((headerRow, c), out var v) && !string.IsNullOrWhiteSpace(Convert.ToString(v)))) headerRow++;
                if (headerRow > maxRow) return dt;
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int c = 0; c <= maxCol; c++)
                {
                    cells.TryGetValue((headerRow, c), out var h);
                    string name = Convert.ToString(h)?.Trim();
                    // Blank headers become F plus the 1-based column, and duplicates get a suffix,
                    // case-insensitively. Headers "Name", "name", "" become Name, name_2 and F3.
                    if (string.IsNullOrWhiteSpace(name)) name = "F" + (c + 1);
                    var baseName = name; int i = 2;
                    while (!used.Add(name)) name = baseName + "_" + (i++);
                    dt.Columns.Add(name, typeof(object));
                }
                // Rows with only blank values are skipped, and missing cells stay DBNull.
                for (int r = headerRow + 1; r <= maxRow; r++)
                {
                    var row = dt.NewRow(); bool any = false;
                    for (int c = 0; c <= maxCol; c++)
                        if (cells.TryGetValue((r, c), out var v) && v != null) { row[c] = v; if (!string.IsNullOrWhiteSpace(Convert.ToString(v))) any = true; }
                    if (any) dt.Rows.Add(row);
                }
                return dt;
            }

            private static List<string> ParseSst(List<byte[]> segs)
            {
                var result = new List<string>();
                if (segs.Count == 0) return result;
                var sr = new SegmentReader(segs);
                if (!sr.CanRead(8)) return result;
                // The string table starts with a total count and then the unique count, and only
                // the unique count drives the loop.
                sr.ReadUInt32(); uint uniqueCount = sr.ReadUInt32();
                for (uint i = 0; i < uniqueCount && !sr.End; i++)
                {
                    if (!sr.CanRead(3)) break;
                    int cch = sr.ReadUInt16(); byte flags = sr.ReadByte();
                    // Bit 0 marks 16-bit characters, bit 3 a formatting-run count and bit 2 an
                    // extra data block. Both the runs and the block follow the characters and are
                    // skipped.
                    bool high = (flags & 0x01) != 0, rich = (flags & 0x08) != 0, ext = (flags & 0x04) != 0;
                    int runs = rich ? sr.ReadUInt16() : 0; int ext2 = ext ? (int)sr.ReadUInt32() : 0;
                    result.Add(sr.ReadUnicodeChars(cch, high));
                    if (runs > 0) sr.Skip(runs * 4);
                    if (ext2 > 0) sr.Skip(ext2);
                }
                return result;
            }

            private static void Put(int r, int c, object v, Dictionary<(int r, int c), object> cells, ref int mr, ref int mc)
            { if (r < 0 || c < 0 || c > MAXCOL) return; cells[(r, c)] = v; if (r > mr) mr = r; if (c > mc) mc = c; }
            private static int U16(byte[] b, int p) => BitConverter.ToUInt16(b, p);
            private static uint U32(byte[] b, int p) => BitConverter.ToUInt32(b, p);
            private static byte[] Slice(byte[] b, int p, int n) { var r = new byte[n]; Buffer.BlockCopy(b, p, r, 0, n); return r; }
            /// <summary>
            /// Each byte becomes the character with the same code point, which is how compressed
            /// BIFF strings store Latin-1 text.
            /// </summary>
            private static string DecodeCompressed(byte[] b, int p, int n) { var sb = new char[n]; for (int i = 0; i < n; i++) sb[i] = (char)b[p + i]; return new string(sb); }
            /// <summary>
            /// Bit 0 divides the result by 100. Bit 1 marks a 30-bit signed integer, recovered by
            /// an arithmetic shift. Otherwise the upper 30 bits are the high bits of a double with
            /// the low bits zero. For example, rk = 15 has both bits set and gives 3 / 100 = 0.03.
            /// </summary>
            private static double DecodeRk(uint rk)
            {
                bool div100 = (rk & 1) != 0;
                double v = (rk & 2) != 0 ? ((int)rk >> 2) : BitConverter.Int64BitsToDouble(((long)(rk & 0xFFFFFFFC)) << 32);
                return div100 ? v / 100d : v;
            }
            /// <summary>
            /// Reads the string table segments as one continuous byte sequence. The segment index
            /// and position still let string decoding detect when a new segment begins.
            /// </summary>
            private sealed class SegmentReader
            {
                private readonly List<byte[]> _s; private int _i; private int _p;
                public SegmentReader(List<byte[]> s) { _s = s; }
                public bool End => _i >= _s.Count;
                /// <summary>
                /// Checks whether n bytes remain across segments without moving the read position.
                /// </summary>
                public bool CanRead(int n)
                {
                    int i = _i, p = _p;
                    while (i < _s.Count)
                    {
                        int left = _s[i].Length - p;
                        if (left >= n) return true;
                        n -= left; i++; p = 0;
                    }
                    return false;
                }
                /// <summary>
                /// Reading past the last segment throws EndOfStreamException, while Skip stops
                /// quietly at the end.
                /// </summary>
                public byte ReadByte() { Move(); if (End) throw new EndOfStreamException(); return _s[_i][_p++]; }
                public ushort ReadUInt16() => BitConverter.ToUInt16(ReadRaw(2), 0);
                public uint ReadUInt32() => BitConverter.ToUInt32(ReadRaw(4), 0);
                public byte[] ReadRaw(int n) { var b = new byte[n]; for (int i = 0; i < n; i++) b[i] = ReadByte(); return b; }
                public void Skip(int n) { for (int i = 0; i < n && !End; i++) ReadByte(); }
                private void Move() { while (_i < _s.Count && _p >= _s[_i].Length) { _i++; _p = 0; } }
                private bool AtSegmentEnd { get { Move(); return End || _p >= _s[_i].Length; } }
                public string ReadUnicodeChars(int count, bool high)
                {
                    var sb = new StringBuilder(count);
                    for (int i = 0; i < count; i++)
                    {
                        Move();
                        // When a character starts at the beginning of a later segment, that
                        // segment opens with an option byte whose bit 0 resets the character width
                        // for the rest of the string.
                        if (_i > 0 && _p == 0 && _s[_i].Length > 0)
                            high = (ReadByte() & 0x01) != 0;
                        if (high)
                        {
                            byte lo = ReadByte();
                            Move();
                            if (_i > 0 && _p == 0 && _s[_i].Length > 0)
                            {
                                high = (ReadByte() & 0x01) != 0;
                                if (!high) { sb.Append((char)lo); continue; }
                            }
                            byte hi = ReadByte();
                            sb.Append((char)(lo | (hi << 8)));
                        }
                        else sb.Append((char)ReadByte());
                    }
                    return sb.ToString();
                }
            }
        }
    }
}
