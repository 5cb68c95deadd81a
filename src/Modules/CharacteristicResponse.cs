/*
 * Pairs a device with one of its characteristics in a single result.
 */
namespace galtaFen.Modules
{
    public class CharacteristicResponse
    {
        public Device device { get; set; }
        public Characteristic characteristic { get; set; }
    }
}
