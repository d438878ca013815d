using System;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace BleGattServer
{
    /// <summary>
    /// Publishes one service with one read/write characteristic. Writes are reported as hex text. A
    /// read returns the pending text with a command byte in front, or else the pending data.
    /// </summary>
    public class BleGattServer : IGattServer
    {
        #region IGattServer members

        private GattServiceProvider _gattServiceProvider;

        private readonly Guid _serviceId;

        public event RecvDataHandlerEvent OnRecvDataHandlerEvent;
        public event SendDadaHandlerEvent OnSendDataHandlerEvent;
        public event EventHandler OnStartServerEvent;
        public event EventHandler OnStopServerEvent;
        public event EventHandler OnAbortedEvent;

        public delegate void RecvDataHandlerEvent(string recvDatas, uint length);
        public delegate void SendDadaHandlerEvent(Object deferral);

        /// <summary>
        /// BLE GATT Server constructor
        /// </summary>
        /// <param name="serviceId"></param>
        public BleGattServer(Guid serviceId)
        {
            this._serviceId = serviceId;
        }
        /// <summary>
        /// Asynchronously initializes the BLE GATT Server.
        /// </summary>
        /// <exception cref="System.Exception">BLE is not enabled on the device or it is unavailable.</exception>
        /// <returns></returns>
        public async Task Initialize()
        {
            //
            // Create and bind a GattServiceProvider pointing to the UUID of this service
            //
            var result = await GattServiceProvider.CreateAsync(this._serviceId);
            // RadioNotAvailable throws "BLE not enabled"; any other error throws with its name, so
            // no caller goes on without a provider.
            if (result.Error != BluetoothError.Success)
            {
                switch (result.Error)
                {
                    // On some Surface devices we have seen that Bluetooth is turned off - we catch 
                    // the exception here and ask the user to turn Bluetooth on
                    case BluetoothError.RadioNotAvailable:
                        throw new Exception("BLE not enabled");
                    default:
                        throw new Exception("BLE GATT server not created: " + result.Error);
                }
            }
            else
            {
                this._gattServiceProvider = result.ServiceProvider;
            }
            try
            {

                //
                // Implement advertisement status changed to keep the status of the service in use.
                // you can make the events be catched appropiately via the On event handlers.
                //
                this._gattServiceProvider.AdvertisementStatusChanged += new TypedEventHandler<GattServiceProvider, GattServiceProviderAdvertisementStatusChangedEventArgs>((sender, args) =>
                {
                    // Maps advertisement status changes to events. Sender and args are always null
                    // and empty EventArgs.
                    if (sender.AdvertisementStatus == GattServiceProviderAdvertisementStatus.Started)
                    {
                        if (this.OnStartServerEvent != null)
                        {
                            this.OnStartServerEvent(null, new EventArgs());
                        }
                    }
                    else if (sender.AdvertisementStatus == GattServiceProviderAdvertisementStatus.Stopped)
                    {
                        if (this.OnStopServerEvent != null)
                        {
                            this.OnStopServerEvent(null, new EventArgs());
                        }
                    }
                    else if (sender.AdvertisementStatus == GattServiceProviderAdvertisementStatus.Aborted)
                    {
                        if (this.OnAbortedEvent != null)
                        {
                            this.OnAbortedEvent(null, new EventArgs());
                        }
                    }
                });
            }
            catch
            {
            }
        }
        /// <summary>
        /// Asynchronously creates a new read-and-writable characteristic and publishes it on the BLE GATT server.
        /// Set the custom descriptor for this characteristic to help developers using your IoT application understand
        /// how this characteristic is used or it's purpose.
        /// </summary>
        /// <param name="characteristicId">The ID of the CHaracteristic to create</param>
        /// <param name="userDescription">The custom description for this characteristic that is read when it's requested.</param>
        /// <returns>A value indicating whether the Characteristic was created and published on the server.</returns>
        public async Task<bool> AddReadWriteCharacteristicAsync(Guid characteristicId, string userDescription = "N/A")
        {
            var readParameters = new GattLocalCharacteristicParameters
            {
                CharacteristicProperties = GattCharacteristicProperties.Read | GattCharacteristicProperties.WriteWithoutResponse | GattCharacteristicProperties.Notify | GattCharacteristicProperties.Write,
                WriteProtectionLevel = GattProtectionLevel.Plain,
                ReadProtectionLevel = GattProtectionLevel.Plain,
                UserDescription = userDescription,
            };

            var result = await this._gattServiceProvider.Service.CreateCharacteristicAsync(characteristicId, readParameters);
            if (result.Error != BluetoothError.Success)
            {
                // An error occurred - you can bubble this up through an exception
                // or add your own custom code.
                return false;
            }
            else
            {
                //
                // Successfully created; this characteristic is now in the GATT server
                // Add appropriate event handlers for this sample application.
                // this way we can catch the Client reading and writing events with ease.
                //
                GattLocalCharacteristic characteristic = result.Characteristic;

                characteristic.WriteRequested += async (sender, args) =>
                {
                    // The deferral keeps the request open across the awaits and is completed in
                    // finally, even on failure.
                    var deferral = args.GetDeferral();
                    try
                    {
                        var request = await args.GetRequestAsync();
                        if (request != null)
                        {
                            var reader = DataReader.FromBuffer(request.Value);
                            try
                            {
                                var length = request.Value.Length;
                                if (length > 0)
                                {

                                    byte[] recvDatas = new byte[length];
                                    reader.ReadBytes(recvDatas);
                                    // The first byte of each non-empty write is kept as the
                                    // command. The next text reply uses it plus one, so 0x10 is
                                    // answered with 0x11, and 0xFF wraps to 0x00.
                                    this.BleCommand = recvDatas[0];
                                    // Each byte becomes two uppercase hex digits, so bytes 0x01
                                    // and 0xAB become "01AB".
                                    string str = ByteToHexStr(recvDatas);
                                    System.Console.Write(str);
                                    if (this.OnRecvDataHandlerEvent != null)
                                    {
                                        this.OnRecvDataHandlerEvent(str, length);
                                    }
                                }
                            }
                            finally
                            {
                                if (reader != null)
                                {
                                    reader.Dispose();
                                }
                            }
                            // Only WriteWithResponse expects an answer; a write without response
                            // gets none.
                            if (request.Option == GattWriteOption.WriteWithResponse)
                            {
                                request.Respond();
                            }
                        }
                    }
                    catch
                    {

                    }
                    finally
                    {
                        if (deferral != null)
                        {
                            deferral.Complete();
                        }
                    }
                };
                //Client Read Process
                characteristic.ReadRequested += async (sender, args) =>
                {
                    var deferral = args.GetDeferral();
                    try
                    {
                        //We call this delegate to request data from GattUtils.
                        if (this.OnSendDataHandlerEvent != null)
                        {
                            // Raised before the reply is built so a subscriber can set the pending
                            // text or data in time. It is handed the deferral.
                            this.OnSendDataHandlerEvent(deferral);
                        }

                        var request = await args.GetRequestAsync();
                        //send text to client
                        string pendingText = this.BlePendingText;
                        if (!String.IsNullOrEmpty(pendingText))
                        {
                            // Text reply layout: one command byte, then the text in the system
                            // default code page. For example, "hi" after command 0x20 is sent as
                            // 21 68 69.
                            byte[] pendingDatas = Encoding.Default.GetBytes(pendingText);
                            byte[] sendDatas = new byte[pendingDatas.Length + 1];
                            sendDatas[0] = (byte)(this.BleCommand + 1);
                            System.Buffer.BlockCopy(pendingDatas, 0, sendDatas, 1, pendingDatas.Length);
                            var writer = new DataWriter();
                            writer.WriteBytes(sendDatas);
                            request.RespondWithValue(writer.DetachBuffer());
                            // Clearing the text makes it a one-shot reply, while pending data is
                            // resent on every read. Text set meanwhile stays for the next read.
                            System.Threading.Interlocked.CompareExchange(ref this._blePendingText, "", pendingText);
                        }
                        //send data to client
                        else if (this.BlePendingData != null)
                        {
                            var length = this.BlePendingData.Length;
                            byte[] sendDatas = new byte[length];
                            Buffer.BlockCopy(this.BlePendingData, 0, sendDatas, 0, length);
                            var writer = new DataWriter();
                            writer.WriteBytes(sendDatas);
                            request.RespondWithValue(writer.DetachBuffer());
                        }
                    }
                    catch
                    {

                    }
                    finally
                    {
                        // The deferral is completed even on failure, so the phone's read ends.
                        deferral.Complete();
                    }
                };


                return true;
            }
        }
        /// <summary>
        /// Start the GATT server to handle incoming requests.
        /// This method requires calling "Initialize" prior to successfully start the server.
        /// </summary>
        public void Start()
        {
            // If GATT server was not created, just return
            if (this._gattServiceProvider == null)
            {
                return;
            }
            try
            {
                // Advertising is started only from Created or Stopped, so calling Start again
                // while it is already advertising does nothing.
                if ((this._gattServiceProvider.AdvertisementStatus == GattServiceProviderAdvertisementStatus.Created) || (this._gattServiceProvider.AdvertisementStatus == GattServiceProviderAdvertisementStatus.Stopped))
                {
                    var advParameters = new GattServiceProviderAdvertisingParameters
                    {
                        IsDiscoverable = true,
                        IsConnectable = true
                    };
                    this._gattServiceProvider.StartAdvertising(advParameters);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Stops advertising this GATT server. It can be restarted by calling "Start".
        /// </summary>
        public void Stop()
        {
            // If GATT server was not created, just return
            if (this._gattServiceProvider == null)
            {
                return;
            }
            try
            {
                this._gattServiceProvider.StopAdvertising();
            }
            catch
            {
            }
        }
        #endregion
        public byte BleCommand { get; set; }
        public byte[] BlePendingData { get; set; }
        private string _blePendingText;
        public string BlePendingText { get { return this._blePendingText; } set { this._blePendingText = value; } }

        /// <summary>
        /// A null array gives an empty string.
        /// </summary>
        public static string ByteToHexStr(byte[] bytes)
        {
            string returnStr = "";
            if (bytes != null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    returnStr += bytes[i].ToString("X2");
                }
            }
            return returnStr;
        }
    }
}
