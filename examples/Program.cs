// The library's caller in both roles: it registers the example's server, connects to it as a client
// and runs through each job of a session.
using System;

namespace Ixvera.IFace.Accessori.Example
{
    public static class Program
    {
        public static void Main()
        {
            // The server must be registered before Connect, which reaches the registered server.
            Accessor server = new Accessor();
            AccessorConnector.RegisterServer(server);

            SessionClient client = new SessionClient();
            Epc epc = new Epc();
            // The using blocks dispose the session before the accessor it came from.
            using (IAccessor accessor = AccessorConnector.Connect())
            using (ISession session = accessor.OpenSession(client, "example client"))
            {
                // The server-side record of the session just opened, read here to show what the
                // server saw of each client call.
                Session opened = server.Sessions[0];
                Console.WriteLine("Server opened a session for '" + opened.ClientName + "'");

                session.SetEpc(epc);
                session.ConnectServiceControl(17, "127.0.0.1");
                Console.WriteLine("Server connects service control to device " + opened.DeviceId + " at " + opened.DeviceAddress);
                session.EngineConnectionAvailable();
                // Confirm uses the monitor from the last PrepareFor... call on the client, so one
                // must have arrived after the engine connection was reported.
                client.Confirm();

                session.OpenPort(PortType.Pjob);
                Console.WriteLine("Server has ports open: " + string.Join(", ", opened.Ports.Keys));
                // Only Pjob has been opened, so this shows what GetPort gives for a port type that
                // was never opened.
                Console.WriteLine("GetPort(Video) of a port not opened: " + (session.GetPort(PortType.Video) == null ? "null" : "a port"));
                EventClient events = new EventClient();
                session.Subscribe(100, events);
                MessageResult result = new MessageResult();
                using (IPort port = session.GetPort(PortType.Pjob))
                using (IMessage command = port.CreateCommand(7))
                {
                    command.SetNumericParameter(Parameter.Number, 4, -42);
                    command.SetBoolParameter(Parameter.Flag, 1, true);
                    command.SetStringParameter(Parameter.Text, "Grüße, 世界");
                    // The 3 matches the three bytes given.
                    command.SetOctetStringParameter(Parameter.Octets, 3, new Data { 1, 2, 255 });
                    Console.WriteLine("Client sends " + Parameter.Describe(command));
                    // Parameter 5 was never set on this command.
                    Console.WriteLine("Parameter 5 is null: " + command.IsNullParameter(5));
                    // The reply or the failure is reported to result, which records and prints it.
                    port.SendMessage(command, result);

                    session.Unsubscribe();
                    session.ClosePort(PortType.Pjob);
                    Console.WriteLine("Client sends it again on the closed port");
                    // The port object obtained earlier is still held, so this sends through a port
                    // whose type has since been closed.
                    port.SendMessage(command, result);
                }

                Console.WriteLine("Client connects service control with an empty device address");
                // Repeats the connection with an empty address to show how the server handles it.
                session.ConnectServiceControl(17, "");
                session.DisconnectSequenceStarting();
                // Confirms the monitor received for the disconnect sequence.
                client.Confirm();
                session.DisconnectServiceControl();
                session.ResetEpc();
                session.Close();
            }

            AccessorConnector.UnregisterServer();
            using (IAccessor accessor = AccessorConnector.Connect())
            {
                // The cast to object lets ?? combine an ISession with a string, printing "null"
                // when OpenSession returns null.
                Console.WriteLine("After UnregisterServer, OpenSession gives " + (accessor.OpenSession(client, "example client") ?? (object)"null"));
            }
        }
    }
}
