using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace stream.flashupdate
{
    /// <summary>
    /// Loads the image to flash from an ELF32 little-endian file: the data of every loadable
    /// segment, placed by its physical address, as one block of bytes.
    /// </summary>
    public class FileProcess
    {
        private const ushort EM_ARM = 40;
        private const ushort EM_TI_C2000 = 141;
        private const uint PT_LOAD = 1;

        public string ElfFilePath = string.Empty;
        public string ElfFileType = string.Empty;   // "arm" or "ti-c2000"
        public byte[] BinBase = null;
        public uint BinCount = 0;
        public uint MemoryOffsetOfBin = 0;          // address of BinBase[0]
        public uint BinBaseSendFromOffset = 0;      // the whole image is sent
        public byte IAP_Target = 0;                 // a key of FlashUpgrade's IAP TARGET region

        /// <summary>
        /// Asks for the image file; 0 when one was chosen.
        /// </summary>
        public int Open()
        {
            System.Windows.Forms.OpenFileDialog fileDialog = new System.Windows.Forms.OpenFileDialog()
            {
                Filter = "elf files(*.axf;*.out)|*.axf;*.out",
            };

            if (fileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return 1;
            }
            ElfFilePath = fileDialog.FileName;
            return 0;
        }

        /// <summary>
        /// Reads the image for the chosen type, "ARM" or "DSP".
        /// </summary>
        public void Parse(string flash_update_type)
        {
            bool dsp = flash_update_type == "DSP";
            byte[] elf = File.ReadAllBytes(ElfFilePath);

            if (elf.Length < 52 || elf[0] != 0x7f || elf[1] != 'E' || elf[2] != 'L' || elf[3] != 'F' || elf[4] != 1 || elf[5] != 1)
            {
                throw new Exception(ElfFilePath + " is not an ELF32 little-endian file!");
            }
            ushort machine = BitConverter.ToUInt16(elf, 18);
            if (machine != (dsp ? EM_TI_C2000 : EM_ARM))
            {
                throw new Exception("The file is built for machine " + machine + ", not for " + flash_update_type + "!");
            }
            ElfFileType = dsp ? "ti-c2000" : "arm";

            // Loadable segments with file data: p_offset, p_paddr, p_filesz.
            uint phoff = BitConverter.ToUInt32(elf, 28);
            ushort phentsize = BitConverter.ToUInt16(elf, 42);
            ushort phnum = BitConverter.ToUInt16(elf, 44);
            List<uint[]> segments = new List<uint[]>();
            for (uint i = 0; i < phnum; i++)
            {
                int ph = (int)(phoff + i * phentsize);
                if (BitConverter.ToUInt32(elf, ph) == PT_LOAD && BitConverter.ToUInt32(elf, ph + 16) > 0)
                {
                    segments.Add(new uint[] { BitConverter.ToUInt32(elf, ph + 4), BitConverter.ToUInt32(elf, ph + 12), BitConverter.ToUInt32(elf, ph + 16) });
                }
            }
            if (segments.Count == 0)
            {
                throw new Exception(ElfFilePath + " holds no loadable data!");
            }

            // C2000 addresses count 16-bit words, two bytes each.
            uint bytes_per_address = dsp ? 2u : 1u;
            MemoryOffsetOfBin = segments.Min(s => s[1]);
            BinCount = segments.Max(s => (s[1] - MemoryOffsetOfBin) * bytes_per_address + s[2]);
            BinBase = Enumerable.Repeat((byte)0xff, (int)BinCount).ToArray();
            foreach (uint[] s in segments)
            {
                Array.Copy(elf, s[0], BinBase, (s[1] - MemoryOffsetOfBin) * bytes_per_address, s[2]);
            }

            // An image from the start of flash is the whole flash, else the application:
            // STM32F103 (flash at 0x08000000) 19 or 18, TMS320F280049 (flash at 0x00080000) 21 or 20.
            uint flash_base = dsp ? 0x00080000u : 0x08000000u;
            IAP_Target = (byte)((dsp ? 20 : 18) + (MemoryOffsetOfBin == flash_base ? 1 : 0));
        }
    }
}
