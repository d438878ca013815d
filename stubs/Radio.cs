// Stand-in for the device's Bluetooth radio (a device that does not exist here): an on/off switch that
// the stand-in GATT server API (Windows.Devices.Bluetooth.cs) asks.
using System.Linq;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Stubs
{
    public static class Radio
    {
        public static bool IsOn { get; private set; } = true;

        /// <summary>
        /// A radio that cannot act as a peripheral gets no GATT service provider.
        /// </summary>
        public static bool IsPeripheralRoleSupported { get; set; } = true;

        public static void TurnOn()
        {
            IsOn = true;
        }

        /// <summary>
        /// Every provider that is advertising is aborted.
        /// </summary>
        public static void TurnOff()
        {
            IsOn = false;
            foreach (var provider in GattServiceProvider.Providers.Where(p => p.AdvertisementStatus == GattServiceProviderAdvertisementStatus.Started).ToList())
            {
                provider.SetStatus(GattServiceProviderAdvertisementStatus.Aborted);
            }
        }
    }
}
