/*
 * Exposes the InRange event of a BluetoothWin32Events instance as an observable stream of its
 * event arguments.
 */
using InTheHand.Net.Bluetooth;
using System;
using System.Reactive.Linq;

namespace Companion
{
    internal static class BluetoothWin32EventsRx
    {
        public static IObservable<BluetoothWin32RadioInRangeEventArgs> WatchDevicesInRange(
            this BluetoothWin32Events btEvent)
        {
            // Each subscriber attaches its own InRange handler, which is removed when the
            // subscription is disposed; the sender is dropped.
            return Observable.FromEvent<EventHandler<BluetoothWin32RadioInRangeEventArgs>,
                BluetoothWin32RadioInRangeEventArgs>(
                handler => (sender, e) => handler(e), // event conversion
                eh => btEvent.InRange += eh, // event subscribe
                eh => btEvent.InRange -= eh); // event unsubscribe
        }
    }
}
