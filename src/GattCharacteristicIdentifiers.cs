/*
 * Holds the fixed UUIDs of the GATT service and its data-exchange characteristic, as the server
 * utilities use them.
 */
using System;

namespace BleGattServer
{
    class GattCharacteristicIdentifiers
    {
        //
        // Default GATT server UUID
        //
        public static Guid ServiceId = Guid.Parse("19536E67-3682-4588-9F3A-5340B6712150");

        public static Guid DataExchange = Guid.Parse("72563044-DB33-4692-A45D-C5212EEBABFA");
    }
}
