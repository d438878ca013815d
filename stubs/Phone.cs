// Stand-in for the phone that connects as GATT client (a device that does not exist here). It reaches the
// characteristics of the stand-in GATT server API (Windows.Devices.Bluetooth.cs) as a Bluetooth link would.
using System;
using System.Linq;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace Stubs
{
    public sealed class Phone
    {
        // The phone knows the UUIDs of the service and the characteristic it talks to.
        public static readonly Guid ServiceId = Guid.Parse("19536E67-3682-4588-9F3A-5340B6712150");
        public static readonly Guid DataExchange = Guid.Parse("72563044-DB33-4692-A45D-C5212EEBABFA");

        // A request whose deferral is not completed by then fails, as the link would give up.
        private static readonly TimeSpan LinkTimeout = TimeSpan.FromSeconds(5);

        private readonly GattLocalCharacteristic _characteristic;

        private Phone(GattLocalCharacteristic characteristic)
        {
            this._characteristic = characteristic;
        }

        /// <summary>
        /// Connects to the newest advertised service with ServiceId and finds its DataExchange characteristic.
        /// </summary>
        public static Phone Connect()
        {
            var provider = GattServiceProvider.Providers.LastOrDefault(p => p.Service.Uuid == ServiceId && p.IsConnectable);
            if (provider == null)
            {
                throw new InvalidOperationException("No advertised service " + ServiceId + " to connect to.");
            }
            var characteristic = provider.Service.Characteristics.FirstOrDefault(c => c.Uuid == DataExchange);
            if (characteristic == null)
            {
                throw new InvalidOperationException("The service has no characteristic " + DataExchange + ".");
            }
            return new Phone(characteristic);
        }

        /// <summary>
        /// Writes the bytes and tells whether the server responded.
        /// </summary>
        public bool Write(byte[] value, bool withResponse)
        {
            this.Require(withResponse ? GattCharacteristicProperties.Write : GattCharacteristicProperties.WriteWithoutResponse);
            var request = new GattWriteRequest(new ByteArrayBuffer(value), withResponse ? GattWriteOption.WriteWithResponse : GattWriteOption.WriteWithoutResponse);
            var args = new GattWriteRequestedEventArgs(request);
            this._characteristic.RaiseWriteRequested(args);
            args.WaitUntilCompleted(LinkTimeout);
            return request.Responded;
        }

        /// <summary>
        /// Reads and gives back the bytes the server answered with, or null when it gave no answer.
        /// </summary>
        public byte[] Read()
        {
            this.Require(GattCharacteristicProperties.Read);
            var request = new GattReadRequest();
            var args = new GattReadRequestedEventArgs(request);
            this._characteristic.RaiseReadRequested(args);
            args.WaitUntilCompleted(LinkTimeout);
            return request.Value == null ? null : ((ByteArrayBuffer)request.Value).Bytes;
        }

        private void Require(GattCharacteristicProperties property)
        {
            if (!this._characteristic.Parameters.CharacteristicProperties.HasFlag(property))
            {
                throw new InvalidOperationException("The characteristic does not permit " + property + ".");
            }
        }
    }
}
