/*
 * Groups an image's address, length, magic value, reserved word and verification words.
 */
namespace stream
{  
    struct Boot_headers
    {
        public uint image_addr;
        public uint image_len;
        public uint magic_number;
        public uint rsvd1;
        public uint[] image_verify;
    }
}
