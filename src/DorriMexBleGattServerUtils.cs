/*
 * Wraps a BleGattServer for the app. InitializeGattServer builds it for the fixed service id and
 * forwards its five events through this class's own events. StartGattServer then initializes it,
 * adds the data-exchange characteristic and starts advertising, and SetSendData or SetSendText set
 * what the next client read returns. InitializeGattServer must run first, because before it the
 * start and stop calls do nothing.
 */
using System;
using System.Threading.Tasks;

namespace BleGattServer
{
    public class DorriMexBleGattServerUtils
    {
        //GattServer Interface
        private IGattServer _gattServer;
        public delegate void RecvDataEvent(string recvDatas, uint length);
        public event RecvDataEvent OnRecvDataEvent;
        public delegate void SendDadaEvent(Object deferral);
        public event SendDadaEvent OnSendDataEvent;
        public event EventHandler OnStartServerEvent;
        public event EventHandler OnStopServerEvent;
        public event EventHandler OnAbortedEvent;

        public DorriMexBleGattServerUtils()
        {
        }

        public void InitializeGattServer()
        {
            // Each relay reads this class's event only when the server fires, so handlers
            // subscribed after this call still get events.
            _gattServer = new BleGattServer(GattCharacteristicIdentifiers.ServiceId);
            _gattServer.OnStartServerEvent += new EventHandler((sender, args) =>
            {
                if (OnStartServerEvent != null)
                {
                    OnStartServerEvent(sender, args);
                }
            });

            _gattServer.OnStopServerEvent += new EventHandler((sender, args) =>
            {
                if (OnStopServerEvent != null)
                {
                    OnStopServerEvent(sender, args);
                }
            });

            _gattServer.OnAbortedEvent += new EventHandler((sender, args) =>
            {
                if (OnAbortedEvent != null)
                {
                    OnAbortedEvent(sender, args);
                }
            });

            _gattServer.OnRecvDataHandlerEvent += new BleGattServer.RecvDataHandlerEvent((recvDatas, length) =>
            {
                if (OnRecvDataEvent != null)
                {
                    OnRecvDataEvent(recvDatas, length);
                }
            });

            // The read handler raises this before choosing its reply, so a subscriber can call
            // SetSendText or SetSendData here to supply it.
            _gattServer.OnSendDataHandlerEvent += new BleGattServer.SendDadaHandlerEvent((deferral) =>
            {
                if (OnSendDataEvent != null)
                {
                    OnSendDataEvent(deferral);
                }
            });
        }
        #region "GattServerUtils member functions"
        public async Task StartGattServer()
        {
            if (_gattServer != null)
            {
                try
                {
                    // A failed provider creation throws, as with RadioNotAvailable, and the
                    // rethrow skips adding the characteristic and advertising.
                    await _gattServer.Initialize();
                }
                catch
                {
                    throw;
                }
                await _gattServer.AddReadWriteCharacteristicAsync(GattCharacteristicIdentifiers.DataExchange, "Data exchange");
                _gattServer.Start();
            }
        }
        public void StopGattServer()
        {
            if (_gattServer != null)
            {
                try
                {
                    _gattServer.Stop();
                }
                catch
                {
                    throw;
                }
            }
        }
        //set tem
        public void SetSendData(byte[] data)
        {
            // The array is kept by reference and copied at each read, so it is resent on every
            // read until replaced, but only while no text is pending.
            _gattServer.BlePendingData = data;
        }
        public void SetSendText(string text)
        {
            // Text wins over data: it goes out once as Encoding.Default bytes after a byte equal
            // to BleCommand plus one, then is cleared.
            _gattServer.BlePendingText = text;
        }
        #endregion
    }
}
