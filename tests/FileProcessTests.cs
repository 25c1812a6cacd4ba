/*
 * Checks how FileProcess turns a 32-bit little-endian ELF file into one flat binary image. Each
 * test builds an ELF in memory with Elf, writes it through Parse to this instance's temporary
 * file, and asserts on the fields Parse fills in. xUnit creates a new instance for each test, so
 * every test gets its own path, and Dispose deletes it.
 */
using System;
using System.IO;
using System.Linq;
using stream.flashupdate;
using Xunit;

namespace stream.tests
{
    public class FileProcessTests : IDisposable
    {
        /// <summary>
        /// Machine codes for the header's e_machine field, and program header types: 1 marks a
        /// loadable segment and 4 a note, which the image must leave out.
        /// </summary>
        const ushort Arm = 40, C2000 = 141;
        const uint Load = 1, Note = 4;

        readonly string path = Path.GetTempFileName();

        public void Dispose() => File.Delete(path);

        // An ELF32 little-endian file with one program header per segment, the data after them.
        static byte[] Elf(ushort machine, params (uint type, uint paddr, byte[] data)[] segments)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(new byte[] { 0x7f, (byte)'E', (byte)'L', (byte)'F', 1, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
            // e_type 2 (executable), then the machine, version 1 and a zero entry point. The
            // program headers start at byte 52, right after this 52-byte header, and the file has
            // no section headers.
            w.Write((ushort)2); w.Write(machine); w.Write(1u); w.Write(0u);
            w.Write(52u); w.Write(0u); w.Write(0u);
            w.Write((ushort)52); w.Write((ushort)32); w.Write((ushort)segments.Length);
            w.Write((ushort)40); w.Write((ushort)0); w.Write((ushort)0);
            // Segment data follows the header table, so with two segments the first data byte sits
            // at 52 + 2 * 32 = 116.
            uint offset = 52 + 32 * (uint)segments.Length;
            foreach (var s in segments)
            {
                w.Write(s.type); w.Write(offset); w.Write(s.paddr); w.Write(s.paddr);
                w.Write((uint)s.data.Length); w.Write((uint)s.data.Length); w.Write(5u); w.Write(4u);
                offset += (uint)s.data.Length;
            }
            foreach (var s in segments)
                w.Write(s.data);
            return stream.ToArray();
        }

        FileProcess Parse(string type, byte[] file)
        {
            File.WriteAllBytes(path, file);
            var elf = new FileProcess { ElfFilePath = path };
            elf.Parse(type);
            return elf;
        }

        static byte[] Fill(int count) => Enumerable.Repeat((byte)0xff, count).ToArray();

        [Fact]
        public void Arm_application_image_joins_its_loaded_segments_and_fills_the_gap()
        {
            // The segments are out of address order, and the image starts at the lowest one,
            // 0x08004000. Its four bytes are followed by 12 bytes of 0xFF up to 0x08004010, then 5
            // and 6, for 18 bytes. The empty load segment and the note add nothing, so the image
            // ends at 0x08004012.
            var elf = Parse("ARM", Elf(Arm,
                (Load, 0x08004010, new byte[] { 5, 6 }),
                (Load, 0x08004000, new byte[] { 1, 2, 3, 4 }),
                (Load, 0x08004100, new byte[0]),
                (Note, 0x08004200, new byte[] { 9 })));

            Assert.Equal("arm", elf.ElfFileType);
            Assert.Equal(0x08004000u, elf.MemoryOffsetOfBin);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }.Concat(Fill(12)).Concat(new byte[] { 5, 6 }), elf.BinBase);
            Assert.Equal(18u, elf.BinCount);
            Assert.Equal((byte)18, elf.IAP_Target);
            Assert.Equal(0u, elf.BinBaseSendFromOffset);
        }

        [Fact]
        public void Arm_image_from_the_flash_base_is_the_whole_flash()
        {
            var elf = Parse("ARM", Elf(Arm, (Load, 0x08000000, new byte[] { 1, 2 })));

            Assert.Equal((byte)19, elf.IAP_Target);
        }

        [Fact]
        public void C2000_image_places_segments_by_word_address()
        {
            // Here two bytes make one address unit. The four bytes at 0x80000 fill words 0x80000
            // and 0x80001, so the gap up to 0x80004 is two words, or four bytes of 0xFF, before 7
            // and 8.
            var elf = Parse("DSP", Elf(C2000,
                (Load, 0x00080000, new byte[] { 1, 2, 3, 4 }),
                (Load, 0x00080004, new byte[] { 7, 8 })));

            Assert.Equal("ti-c2000", elf.ElfFileType);
            Assert.Equal(0x00080000u, elf.MemoryOffsetOfBin);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }.Concat(Fill(4)).Concat(new byte[] { 7, 8 }), elf.BinBase);
            Assert.Equal((byte)21, elf.IAP_Target);
            Assert.Equal((byte)20, Parse("DSP", Elf(C2000, (Load, 0x00090000, new byte[] { 1, 2 }))).IAP_Target);
        }

        [Fact]
        public void Parse_refuses_another_machine_a_file_that_is_not_elf_and_an_image_without_data()
        {
            var arm = Elf(Arm, (Load, 0x08004000, new byte[] { 1, 2 }));

            // Only the message text is checked, so any exception type passes. The three inputs are
            // a valid ARM file parsed as DSP, 64 zero bytes without the ELF magic, and a file
            // whose only segment is a note.
            Assert.Contains("not for DSP", Assert.ThrowsAny<Exception>(() => Parse("DSP", arm)).Message);
            Assert.Contains("not an ELF32", Assert.ThrowsAny<Exception>(() => Parse("ARM", new byte[64])).Message);
            Assert.Contains("no loadable data", Assert.ThrowsAny<Exception>(() => Parse("ARM", Elf(Arm, (Note, 0, new byte[] { 1 })))).Message);
        }
    }
}
