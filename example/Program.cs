using System;
using System.Threading.Tasks;
using BleGattServer;
using Stubs;

namespace Example
{
    /// <summary>
    /// Starts the GATT server and lets the stand-in phone and radio act on it, one command a line from
    /// standard input, until the input ends.
    /// </summary>
    class Program
    {
        static async Task Main()
        {
            var utils = new DorriMexBleGattServerUtils();
            utils.OnStartServerEvent += (sender, args) => Console.WriteLine("started");
            utils.OnStopServerEvent += (sender, args) => Console.WriteLine("stopped");
            utils.OnAbortedEvent += (sender, args) => Console.WriteLine("aborted");
            utils.OnRecvDataEvent += (recvDatas, length) => Console.WriteLine("received " + recvDatas + ", " + length);
            utils.OnSendDataEvent += (deferral) => Console.WriteLine("read requested");
            utils.InitializeGattServer();
            await utils.StartGattServer();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splitting at most in two keeps spaces inside the argument, so "text a b" sets
                // the text "a b". An empty line gives the command "", which falls to the default
                // case.
                var words = line.Split(' ', 2);
                var argument = words.Length > 1 ? words[1] : "";
                try
                {
                    switch (words[0])
                    {
                        case "write":
                            // Connect throws when no connectable service is advertised, for
                            // example after stop or radio off. FromHexString throws on an odd
                            // count of digits or on a non-hex character. Both errors are printed
                            // by the catch below.
                            Console.WriteLine(Phone.Connect().Write(Convert.FromHexString(argument), true) ? "answered" : "not answered");
                            break;
                        case "read":
                            var answer = Phone.Connect().Read();
                            // A null answer means the server did not answer with a value, for
                            // example when its pending text has already been sent and no data is
                            // set.
                            Console.WriteLine(answer == null ? "no answer" : Convert.ToHexString(answer));
                            break;
                        case "text":
                            utils.SetSendText(argument);
                            break;
                        case "data":
                            utils.SetSendData(Convert.FromHexString(argument));
                            break;
                        case "stop":
                            utils.StopGattServer();
                            break;
                        case "start":
                            await utils.StartGattServer();
                            break;
                        // A radio argument other than on or off matches neither case and is
                        // reported as an unknown command.
                        case "radio" when argument == "off":
                            Radio.TurnOff();
                            break;
                        case "radio" when argument == "on":
                            // Only the radio flag changes, and no advertising is restarted by it,
                            // so the start command is still needed afterwards.
                            Radio.TurnOn();
                            break;
                        default:
                            Console.WriteLine("unknown command: " + line);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            utils.StopGattServer();
        }
    }
}
