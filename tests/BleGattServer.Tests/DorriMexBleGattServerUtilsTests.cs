using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Stubs;
using Xunit;

namespace BleGattServer.Tests
{
    /// <summary>
    /// Drives the library as an app does, with the stand-in phone and radio of stubs/. One class, since the
    /// radio is shared state.
    /// </summary>
    public class DorriMexBleGattServerUtilsTests : IDisposable
    {
        private readonly DorriMexBleGattServerUtils _utils = new DorriMexBleGattServerUtils();
        /// <summary>
        /// Events are logged as strings in the order they are raised, so the asserts check both
        /// which events occur and their order.
        /// </summary>
        private readonly List<string> _events = new List<string>();

        public DorriMexBleGattServerUtilsTests()
        {
            Radio.TurnOn();
            this._utils.OnStartServerEvent += (sender, args) => this._events.Add("started");
            this._utils.OnStopServerEvent += (sender, args) => this._events.Add("stopped");
            this._utils.OnAbortedEvent += (sender, args) => this._events.Add("aborted");
            this._utils.OnRecvDataEvent += (data, length) => this._events.Add("received " + data + " " + length);
            this._utils.InitializeGattServer();
        }

        /// <summary>
        /// xUnit calls Dispose after each test, even a failed one, so a test that turned the radio
        /// off or disabled the peripheral role cannot affect later tests.
        /// </summary>
        public void Dispose()
        {
            this._utils.StopGattServer();
            Radio.TurnOn();
            Radio.IsPeripheralRoleSupported = true;
        }

        private async Task<Phone> StartAndConnect()
        {
            await this._utils.StartGattServer();
            // Providers from earlier tests stay in the static list. Connect takes the newest one
            // that is advertising and connectable, so stopped providers from earlier tests are
            // skipped.
            return Phone.Connect();
        }

        [Fact]
        public async Task StartAdvertisesTheServiceAndRaisesStartOnce()
        {
            await this._utils.StartGattServer();

            Assert.Equal(new[] { "started" }, this._events);
            Phone.Connect();
        }

        [Fact]
        public async Task StopEndsAdvertisingAndStartBringsItBack()
        {
            await this._utils.StartGattServer();

            this._utils.StopGattServer();

            Assert.Equal(new[] { "started", "stopped" }, this._events);
            // With no provider in the Started state, Connect finds none and throws.
            Assert.Throws<InvalidOperationException>(() => Phone.Connect());
            await this._utils.StartGattServer();
            Phone.Connect();
        }

        [Fact]
        public async Task RadioTurnedOffWhileAdvertisingRaisesAborted()
        {
            await this._utils.StartGattServer();

            // TurnOff sets every started provider to Aborted, and the library reports that change
            // through OnAbortedEvent.
            Radio.TurnOff();

            Assert.Equal(new[] { "started", "aborted" }, this._events);
        }

        [Fact]
        public async Task StartThrowsWhenNoServiceProviderIsCreated()
        {
            // With the radio off, CreateAsync returns RadioNotAvailable and no provider.
            Radio.TurnOff();

            var error = await Assert.ThrowsAsync<Exception>(() => this._utils.StartGattServer());

            Assert.Equal("BLE not enabled", error.Message);
            Radio.TurnOn();
            Radio.IsPeripheralRoleSupported = false;
            error = await Assert.ThrowsAsync<Exception>(() => this._utils.StartGattServer());
            // The message ends in the name of the BluetoothError, and none of the failed starts
            // raises an event.
            Assert.Equal("BLE GATT server not created: NotSupported", error.Message);
            Assert.Empty(this._events);
        }

        [Fact]
        public async Task WritesAreReportedAsHexWithTheirLength()
        {
            var phone = await this.StartAndConnect();

            Assert.True(phone.Write(new byte[] { 0x01, 0xAB }, true));
            // A write without response returns false because the server does not respond to it,
            // yet the data is still reported.
            Assert.False(phone.Write(new byte[] { 0x0A }, false));
            // An empty write adds no event, as the assert below shows.
            phone.Write(new byte[0], true);

            Assert.Equal(new[] { "started", "received 01AB 2", "received 0A 1" }, this._events);
        }

        [Fact]
        public async Task TextIsSentOnceBehindTheCommandPlusOne()
        {
            var phone = await this.StartAndConnect();
            phone.Write(new byte[] { 0x20, 0x01 }, true);

            this._utils.SetSendText("hi");

            // 0x20 + 1 = 0x21 leads, followed by the ASCII of "hi". The second read gives null
            // because the text is sent only once.
            Assert.Equal(new byte[] { 0x21, 0x68, 0x69 }, phone.Read());
            Assert.Null(phone.Read());
            phone.Write(new byte[] { 0xFF }, true);
            this._utils.SetSendText("hi");
            // The command byte is 0xFF, and 0xFF + 1 wraps around to 0x00.
            Assert.Equal(new byte[] { 0x00, 0x68, 0x69 }, phone.Read());
        }

        [Fact]
        public async Task DataIsSentOnEveryReadAfterPendingText()
        {
            var phone = await this.StartAndConnect();
            phone.Write(new byte[] { 0x10 }, true);

            this._utils.SetSendData(new byte[] { 0x01, 0x02 });
            this._utils.SetSendText("a");

            // The text is sent before the data even though the data was set first, 0x10 + 1 = 0x11
            // followed by "a" (0x61). The data then repeats on every read.
            Assert.Equal(new byte[] { 0x11, 0x61 }, phone.Read());
            Assert.Equal(new byte[] { 0x01, 0x02 }, phone.Read());
            Assert.Equal(new byte[] { 0x01, 0x02 }, phone.Read());
        }

        [Fact]
        public async Task TheAppIsToldBeforeTheReadIsAnswered()
        {
            var phone = await this.StartAndConnect();
            this._utils.OnSendDataEvent += (deferral) => this._utils.SetSendText("now");

            // The handler sets the text before the answer is built, so the read returns it, led by
            // 0x01 when no write came first.
            Assert.Equal(new byte[] { 0x01, 0x6E, 0x6F, 0x77 }, phone.Read());
        }

        [Fact]
        public async Task AReadWhoseNoticeThrowsEndsWithNoAnswer()
        {
            var phone = await this.StartAndConnect();
            this._utils.SetSendData(new byte[] { 0x01 });
            this._utils.OnSendDataEvent += (deferral) => throw new InvalidOperationException("app failed");

            // Even though data is set, the read gets no value. It still ends as completed rather
            // than timing out, since Read returns null instead of throwing.
            Assert.Null(phone.Read());
        }
    }
}
