// Stand-in for the Windows Runtime's Bluetooth GATT server API (an OS and device API that does not exist
// here): only the types and members that src/ calls. Providers need the stand-in radio (Radio.cs) to be
// on, and the stand-in phone (Phone.cs) reaches their characteristics.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Stubs;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError
    {
        Success,
        RadioNotAvailable,
        /// <summary>
        /// Here NotSupported has the value 2, but in the Windows Runtime it is 6, and other errors
        /// lie between. Only its name, as in the tests' expected messages, matches the real API.
        /// </summary>
        NotSupported,
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattServiceProviderAdvertisementStatus
    {
        Created,
        Stopped,
        Started,
        Aborted,
    }

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
    }

    public enum GattProtectionLevel
    {
        /// <summary>
        /// Only Plain exists here, but the Windows Runtime also has levels that require
        /// authentication, encryption or both.
        /// </summary>
        Plain,
    }

    public enum GattWriteOption
    {
        WriteWithResponse,
        WriteWithoutResponse,
    }

    public sealed class GattServiceProviderAdvertisingParameters
    {
        public bool IsDiscoverable { get; set; }
        public bool IsConnectable { get; set; }
    }

    public sealed class GattServiceProviderAdvertisementStatusChangedEventArgs
    {
    }

    public sealed class GattServiceProviderResult
    {
        internal GattServiceProviderResult(BluetoothError error, GattServiceProvider serviceProvider)
        {
            this.Error = error;
            this.ServiceProvider = serviceProvider;
        }

        public BluetoothError Error { get; }
        public GattServiceProvider ServiceProvider { get; }
    }

    public sealed class GattServiceProvider
    {
        /// <summary>
        /// Every provider created, oldest first, so that the radio and the phone can reach them.
        /// </summary>
        internal static readonly List<GattServiceProvider> Providers = new List<GattServiceProvider>();

        private GattServiceProviderAdvertisingParameters _advertisingParameters;

        private GattServiceProvider(Guid serviceUuid)
        {
            this.Service = new GattLocalService(serviceUuid);
        }

        public GattLocalService Service { get; }
        public GattServiceProviderAdvertisementStatus AdvertisementStatus { get; private set; }
        public event TypedEventHandler<GattServiceProvider, GattServiceProviderAdvertisementStatusChangedEventArgs> AdvertisementStatusChanged;

        /// <summary>
        /// A phone can connect only while the service is advertised as connectable.
        /// </summary>
        internal bool IsConnectable
        {
            // The parameters are read without a null check, but Started is only set through
            // StartAdvertising, which stores them first.
            get { return this.AdvertisementStatus == GattServiceProviderAdvertisementStatus.Started && this._advertisingParameters.IsConnectable; }
        }

        public static Task<GattServiceProviderResult> CreateAsync(Guid serviceUuid)
        {
            if (!Radio.IsOn)
            {
                return Task.FromResult(new GattServiceProviderResult(BluetoothError.RadioNotAvailable, null));
            }
            if (!Radio.IsPeripheralRoleSupported)
            {
                return Task.FromResult(new GattServiceProviderResult(BluetoothError.NotSupported, null));
            }
            var provider = new GattServiceProvider(serviceUuid);
            Providers.Add(provider);
            return Task.FromResult(new GattServiceProviderResult(BluetoothError.Success, provider));
        }

        public void StartAdvertising(GattServiceProviderAdvertisingParameters parameters)
        {
            this._advertisingParameters = parameters;
            // The status is set and the event is raised at once, during this call. So the change
            // is seen before StartAdvertising returns.
            this.SetStatus(Radio.IsOn ? GattServiceProviderAdvertisementStatus.Started : GattServiceProviderAdvertisementStatus.Aborted);
        }

        public void StopAdvertising()
        {
            this.SetStatus(GattServiceProviderAdvertisementStatus.Stopped);
        }

        internal void SetStatus(GattServiceProviderAdvertisementStatus status)
        {
            this.AdvertisementStatus = status;
            this.AdvertisementStatusChanged?.Invoke(this, new GattServiceProviderAdvertisementStatusChangedEventArgs());
        }
    }

    public sealed class GattLocalService
    {
        internal GattLocalService(Guid uuid)
        {
            this.Uuid = uuid;
        }

        internal Guid Uuid { get; }
        internal List<GattLocalCharacteristic> Characteristics { get; } = new List<GattLocalCharacteristic>();

        public Task<GattLocalCharacteristicResult> CreateCharacteristicAsync(Guid characteristicUuid, GattLocalCharacteristicParameters parameters)
        {
            var characteristic = new GattLocalCharacteristic(characteristicUuid, parameters);
            this.Characteristics.Add(characteristic);
            return Task.FromResult(new GattLocalCharacteristicResult(characteristic));
        }
    }

    public sealed class GattLocalCharacteristicParameters
    {
        public GattCharacteristicProperties CharacteristicProperties { get; set; }
        public GattProtectionLevel WriteProtectionLevel { get; set; }
        public GattProtectionLevel ReadProtectionLevel { get; set; }
        public string UserDescription { get; set; }
    }

    public sealed class GattLocalCharacteristicResult
    {
        internal GattLocalCharacteristicResult(GattLocalCharacteristic characteristic)
        {
            this.Characteristic = characteristic;
        }

        public BluetoothError Error
        {
            // The result is always Success in this stub, unlike the Windows Runtime, where
            // creating a characteristic can report an error.
            get { return BluetoothError.Success; }
        }

        public GattLocalCharacteristic Characteristic { get; }
    }

    public sealed class GattLocalCharacteristic
    {
        internal GattLocalCharacteristic(Guid uuid, GattLocalCharacteristicParameters parameters)
        {
            this.Uuid = uuid;
            this.Parameters = parameters;
        }

        internal Guid Uuid { get; }
        internal GattLocalCharacteristicParameters Parameters { get; }
        public event TypedEventHandler<GattLocalCharacteristic, GattWriteRequestedEventArgs> WriteRequested;
        public event TypedEventHandler<GattLocalCharacteristic, GattReadRequestedEventArgs> ReadRequested;

        internal void RaiseWriteRequested(GattWriteRequestedEventArgs args)
        {
            this.WriteRequested?.Invoke(this, args);
        }

        internal void RaiseReadRequested(GattReadRequestedEventArgs args)
        {
            this.ReadRequested?.Invoke(this, args);
        }
    }

    /// <summary>
    /// A request from the phone. A handler that takes the deferral keeps it open until the deferral is
    /// completed; without one it ends when the handler returns.
    /// </summary>
    public abstract class GattRequestedEventArgs<TRequest>
    {
        private readonly TRequest _request;
        /// <summary>
        /// The event starts set, so a request whose handler takes no deferral counts as completed
        /// as soon as the handler returns.
        /// </summary>
        private readonly ManualResetEventSlim _completed = new ManualResetEventSlim(true);

        internal GattRequestedEventArgs(TRequest request)
        {
            this._request = request;
        }

        public Deferral GetDeferral()
        {
            this._completed.Reset();
            return new Deferral(this._completed.Set);
        }

        public Task<TRequest> GetRequestAsync()
        {
            return Task.FromResult(this._request);
        }

        internal void WaitUntilCompleted(TimeSpan timeout)
        {
            if (!this._completed.Wait(timeout))
            {
                throw new TimeoutException("The server did not complete the request in time.");
            }
        }
    }

    public sealed class GattWriteRequestedEventArgs : GattRequestedEventArgs<GattWriteRequest>
    {
        internal GattWriteRequestedEventArgs(GattWriteRequest request) : base(request)
        {
        }
    }

    public sealed class GattReadRequestedEventArgs : GattRequestedEventArgs<GattReadRequest>
    {
        internal GattReadRequestedEventArgs(GattReadRequest request) : base(request)
        {
        }
    }

    public sealed class GattWriteRequest
    {
        internal GattWriteRequest(IBuffer value, GattWriteOption option)
        {
            this.Value = value;
            this.Option = option;
        }

        public IBuffer Value { get; }
        public GattWriteOption Option { get; }
        internal bool Responded { get; private set; }

        public void Respond()
        {
            this.Responded = true;
        }
    }

    public sealed class GattReadRequest
    {
        /// <summary>
        /// What the server answered with, or null while it has not answered.
        /// </summary>
        internal IBuffer Value { get; private set; }

        public void RespondWithValue(IBuffer value)
        {
            this.Value = value;
        }
    }
}
