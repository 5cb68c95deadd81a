/*
 * Data holder for one attribute: its handle, owning connection handle and value bytes.
 */
namespace galtaFen.Modules
{
    public class Characteristic
    {
        public ushort attributeHandle { get; set; }
        public byte connectionHandle { get; set; }
        public byte[] value { get; set; }
        public byte? _declaration { get; set; }
    }
}
