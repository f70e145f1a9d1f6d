/*
 * Keeps the fixed table of RS485 devices, each with a name, type, node address and the flash
 * address of its metablock. Callers look entries up by name or list the names of one type.
 */
using System.Linq;

namespace PH.Bootloader.RS485
{
    // A device on the RS485 bus that the bootloader can reach.
    public class DeviceInformation
    {
        public static readonly DeviceInformation C1P1 = new DeviceInformation("C1P1", DeviceType.DSP_PSU, 1, 0x3E8000);

        /// <summary>
        /// Both entries share metablock address 0x3E8000 and differ only in name and node.
        /// ParseByName returns null for a name not in this array.
        /// </summary>
        private static readonly DeviceInformation[] Devices = { C1P1, new DeviceInformation("C1P2", DeviceType.DSP_PSU, 2, 0x3E8000) };

        private DeviceInformation(string name, DeviceType type, byte nodeAddress, uint metaBlockAddress)
        {
            this.Name = name;
            this.Type = type;
            this.NodeAddress = nodeAddress;
            this.MetaBlockAddress = metaBlockAddress;
        }

        public string Name { get; }

        public DeviceType Type { get; }

        public byte NodeAddress { get; }

        public uint MetaBlockAddress { get; }

        public static string[] GetNameList(DeviceType type)
        {
            return Devices.Where(d => d.Type == type).Select(d => d.Name).ToArray();
        }

        public static DeviceInformation ParseByName(string name)
        {
            return Devices.FirstOrDefault(d => d.Name == name);
        }
    }
}
