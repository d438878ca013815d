/*
 * Abstracts the GATT server the utilities drive: Initialize, then AddReadWriteCharacteristicAsync,
 * then Start, with Stop ending advertising until Start runs again.
 */
using System;
using System.Threading.Tasks;

namespace BleGattServer
{
    public interface IGattServer
    {
        Task Initialize();
        Task<bool> AddReadWriteCharacteristicAsync(Guid characteristicId, string userDescription);
        void Start();
        void Stop();
        //set data
        event BleGattServer.RecvDataHandlerEvent OnRecvDataHandlerEvent;
        event BleGattServer.SendDadaHandlerEvent OnSendDataHandlerEvent;
        event EventHandler OnStartServerEvent;
        event EventHandler OnStopServerEvent;
        event EventHandler OnAbortedEvent;
        /// <summary>
        /// Holds the first byte of the last client write, and text replies begin with this value
        /// plus one.
        /// </summary>
        byte BleCommand { get; set; }
        byte[] BlePendingData { get; set; }
        string BlePendingText { get; set; }

    }

}
