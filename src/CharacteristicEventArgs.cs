/*
 * Carries a characteristic's Guid together with an untyped value, both settable after
 * construction, as event arguments.
 */
using System;

namespace BleGattServer
{
    public class CharacteristicEventArgs : EventArgs
    {
        public CharacteristicEventArgs(Guid characteristicId, object value)
        {
            this.Characteristic = characteristicId;
            this.Value = value;
        }
        public Guid Characteristic { get; set; }
        public object Value { get; set; }
    }
}
