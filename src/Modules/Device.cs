/*
 * Holds what is known about one remote device and resolves attribute handles from its discovered
 * services. Each lookup normalizes the service and characteristic identifiers, looks the service
 * up in servicesInfo, then scans that service's ordered characteristic list. Any failure, such as
 * an unknown service or a null identifier, yields null instead of an exception.
 */
using System;
using System.Collections.Generic;

namespace galtaFen.Modules
{
    public class Device
    {
        public sbyte rssi { get; set; }
        public sbyte packetType { get; set; }
        public string id { get; set; }
        public sbyte addressType { get; set; }
        public sbyte bond { get; set; }
        public string localName { get; set; }
        public byte? connectionHandle { get; set; }

        /// <summary>
        /// Map containing information about all services on this device
        /// 
        /// Key: Service Id
        /// Value: Map containing all information about a service
        /// </summary>
        public Dictionary<string, ServiceInfo> servicesInfo { get; set; }

        /// <summary>
        /// Starts with an empty map, so lookups on a new device find no service rather than a null
        /// map.
        /// </summary>
        public Device()
        {
            servicesInfo = new Dictionary<string, ServiceInfo>();
        }

        public Characteristic GetCharacteristic(string serviceIdentifier, string characteristicIdentifier)
        {
            try
            {
                // Upper-cases and strips hyphens, so "2a37" becomes "2A37" and a dashed UUID loses
                // its dashes. Stored keys must already be in this form to match.
                string characteristicId = characteristicIdentifier.ToUpper().Replace("-", string.Empty);
                string serviceId = serviceIdentifier.ToUpper().Replace("-", string.Empty);
                // The indexer throws for an unknown service, and the catch below turns that into
                // null.
                var service = servicesInfo[serviceId];
                // Linear scan in list order, so with duplicate keys the first entry wins.
                foreach (var characteristicKeyPair in service.characteristics)
                {
                    if (characteristicKeyPair.Key == characteristicId)
                    {
                        return characteristicKeyPair.Value;
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the matching characteristic's handle, or null in every case where
        /// GetCharacteristic returns null.
        /// </summary>
        public ushort? GetCharacteristicHandle(string serviceIdentifier, string characteristicIdentifier)
        {
            var characteristic = this.GetCharacteristic(serviceIdentifier, characteristicIdentifier);
            if (characteristic != null)
                return characteristic.attributeHandle;
            else
                return null;
        }

        public ushort? GetCharacteristicCCCHandle(string serviceIdentifier, string characteristicIdentifier)
        {
            var characteristicFound = false;
            try
            {
                string characteristicId = characteristicIdentifier.ToUpper().Replace("-", string.Empty);
                string serviceId = serviceIdentifier.ToUpper().Replace("-", string.Empty);
                var service = servicesInfo[serviceId];
                // Relies on list order. Once the characteristic is seen, the first entry keyed
                // "2902" at or after it is returned, so a descriptor must be stored after its
                // characteristic.
                foreach (var characteristicKeyPair in service.characteristics)
                {
                    if (characteristicKeyPair.Key == characteristicId)
                    {
                        characteristicFound = true;
                    }
                    if (characteristicFound && characteristicKeyPair.Key == "2902")
                    {
                        // This is the descriptor that the characteristic we're looking for belongs to
                        return characteristicKeyPair.Value.attributeHandle;
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        public ushort? GetCharacteristicDeclarationHandle(string serviceIdentifier, string characteristicIdentifier)
        {
            try
            {
                string characteristicId = characteristicIdentifier.ToUpper().Replace("-", string.Empty);
                string serviceId = serviceIdentifier.ToUpper().Replace("-", string.Empty);
                var service = servicesInfo[serviceId];
                foreach (var characteristicKeyPair in service.characteristics)
                {
                    if (characteristicKeyPair.Key == characteristicId)
                    {
                        // Takes the declaration as the handle just before the stored one. For
                        // example, a value handle of 0x0025 gives 0x0024.
                        return (ushort)(characteristicKeyPair.Value.attributeHandle-1);
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                return null;
            }
        }

    }
}
