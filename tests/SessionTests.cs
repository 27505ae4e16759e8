/*
 * Each test builds a fresh example Accessor, registers it and connects. It then opens a session
 * named "tests" with a recording SessionClient. The tests drive the server only through the
 * returned session and check the effects on the server-side Session via server.Sessions. Dispose
 * closes the session and unregisters the server, unless the test already did. Parallelization is
 * disabled, so only one registered server exists at a time.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Ixvera.IFace.Accessori.Example;
using Xunit;

namespace Ixvera.IFace.Accessori.Tests
{
    // Each test registers the example's server, connects to it and opens a session, as the example does.
    public sealed class SessionTests : IDisposable
    {
        private readonly Accessor server = new Accessor();
        private readonly SessionClient client = new SessionClient();
        private readonly Epc epc = new Epc();
        private readonly IAccessor accessor;
        private readonly ISession session;
        /// <summary>
        /// The unregister test clears this, so Dispose does not release and unregister a second
        /// time.
        /// </summary>
        private bool registered = true;

        public SessionTests()
        {
            AccessorConnector.RegisterServer(server);
            accessor = AccessorConnector.Connect();
            session = accessor.OpenSession(client, "tests");
        }

        public void Dispose()
        {
            if (registered)
            {
                Release();
                AccessorConnector.UnregisterServer();
            }
        }

        /// <summary>
        /// The session is closed before it is disposed, and the accessor goes last.
        /// </summary>
        private void Release()
        {
            session.Close();
            session.Dispose();
            accessor.Dispose();
        }

        /// <summary>
        /// Single throws unless exactly one OpenSession call reached the server.
        /// </summary>
        private Session Opened => server.Sessions.Single();

        private IPort OpenPort()
        {
            session.OpenPort(PortType.Pjob);
            return session.GetPort(PortType.Pjob);
        }

        private static IMessage Command(IPort port)
        {
            // Command id 7 plus one parameter of each kind, with declared sizes 4, 1 and 3.
            IMessage command = port.CreateCommand(7);
            command.SetNumericParameter(Parameter.Number, 4, -42);
            command.SetBoolParameter(Parameter.Flag, 1, true);
            command.SetStringParameter(Parameter.Text, "Grüße, 世界");
            command.SetOctetStringParameter(Parameter.Octets, 3, new Data { 1, 2, 255 });
            return command;
        }

        [Fact]
        public void OpenSessionReachesTheServerAndGivesTheClientASession()
        {
            Assert.Equal("tests", Opened.ClientName);
            Assert.NotNull(session);
            // The object the client holds is not the server's Session instance.
            Assert.IsNotType<Session>(session);
        }

        [Fact]
        public void ConnectSequenceCompletesWhenTheSynchronizeMonitorIsConfirmed()
        {
            session.SetEpc(epc);
            session.ConnectServiceControl(17, "127.0.0.1");
            Assert.Equal(17, Opened.DeviceId);
            Assert.Equal("127.0.0.1", Opened.DeviceAddress);

            // Before Confirm, the client has only been asked to prepare and the epc has heard
            // nothing.
            session.EngineConnectionAvailable();
            Assert.Equal(new[] { "PrepareForSynchronization" }, client.Received);
            Assert.Empty(epc.Received);
            client.Confirm();
            Assert.Equal(new[] { "PrepareForSynchronization", "Connected" }, client.Received);
            Assert.Equal(new[] { "ConnectSequenceComplete" }, epc.Received);

            // An empty address reports ConnectionError to the epc set above.
            session.ConnectServiceControl(17, "");
            Assert.Equal(new[] { "ConnectSequenceComplete", "ConnectionError" }, epc.Received);
            session.DisconnectServiceControl();
            Assert.Null(Opened.DeviceAddress);
        }

        [Fact]
        public void PortsOpenAndCloseByType()
        {
            Assert.Null(session.GetPort(PortType.Video));
            session.OpenPort(PortType.Video);
            Assert.Equal(new[] { PortType.Video }, Opened.Ports.Keys);
            using (IPort port = session.GetPort(PortType.Video))
            {
                Assert.NotNull(port);
            }
            session.ClosePort(PortType.Video);
            Assert.Null(session.GetPort(PortType.Video));
        }

        [Fact]
        public void ParametersOfEachKindReadBackAcrossTheBoundary()
        {
            using (IPort port = OpenPort())
            using (IMessage command = Command(port))
            {
                Assert.Equal(7, command.GetCommandId());
                Assert.Equal(-42, command.GetNumericParameter(Parameter.Number));
                Assert.True(command.GetBoolParameter(Parameter.Flag));
                Assert.Equal("Grüße, 世界", command.GetStringParameter(Parameter.Text));
                Assert.Equal(new Data { 1, 2, 255 }, command.GetOctetStringParameter(Parameter.Octets, out int size));
                Assert.Equal(3, size);

                Assert.False(command.IsNullParameter(Parameter.Text));
                // Id 5 was never set, which counts as null.
                Assert.True(command.IsNullParameter(5));
                command.SetStringParameter(Parameter.Text, null);
                Assert.True(command.IsNullParameter(Parameter.Text));
                Assert.Null(command.GetStringParameter(Parameter.Text));
                // Null Data with size 0 reads back as null.
                command.SetOctetStringParameter(Parameter.Octets, 0, null);
                Assert.True(command.IsNullParameter(Parameter.Octets));
                Assert.Null(command.GetOctetStringParameter(Parameter.Octets, out size));
            }
        }

        [Fact]
        public void SendMessageRepliesOnAnOpenPortAndFailsOnAClosedOne()
        {
            MessageResult result = new MessageResult();
            using (IPort port = OpenPort())
            using (IMessage command = Command(port))
            {
                port.SendMessage(command, result);
                // The reply carries the command's id and parameters, because Port copies the
                // command.
                Assert.Equal(new[] { "Reply " + Parameter.Describe(command) }, result.Received);
                Assert.Contains("command 7: number -42, flag True, text 'Grüße, 世界', octets [1 2 255] of 3 bytes", result.Received[0]);

                // A null result is allowed; the subscribers are still notified.
                port.SendMessage(command, null);
                session.ClosePort(PortType.Pjob);
                // Open is now false for the port held here, so the send fails.
                port.SendMessage(command, result);
                Assert.Equal("MessageFailed", result.Received.Last());
            }
        }

        [Fact]
        public void SubscribersGetAnEventForEachMessageUntilUnsubscribed()
        {
            EventClient events = new EventClient();
            session.Subscribe(100, events);
            using (IPort port = OpenPort())
            using (IMessage command = Command(port))
            {
                port.SendMessage(command, null);
                Assert.Equal(new[] { "Event 100" }, events.Received);
                session.Unsubscribe();
                port.SendMessage(command, null);
                // After Unsubscribe the second send raises no event.
                Assert.Single(events.Received);
            }
        }

        [Fact]
        public void DisconnectSequenceCompletesWhenTheDisconnectMonitorIsConfirmed()
        {
            session.SetEpc(epc);
            session.DisconnectSequenceStarting();
            Assert.Equal(new[] { "PrepareForDisconnect" }, client.Received);
            Assert.Empty(epc.Received);
            // Confirming makes the epc receive DisconnectSequenceComplete, while the client gets
            // no further call.
            client.Confirm();
            Assert.Equal(new[] { "DisconnectSequenceComplete" }, epc.Received);
        }

        [Fact]
        public void DisposingTheLastProxyReleasesTheOtherSidesStub()
        {
            // Subscribing inside a non-inlined method keeps this frame from holding a reference to
            // the event client.
            WeakReference subscriber = Subscribe();
            Collect();
            // The server's subscriber list still keeps the event client reachable.
            Assert.True(subscriber.IsAlive);
            session.Unsubscribe();
            Collect();
            // Unsubscribe disposes and clears the entries, after which the event client can be
            // collected.
            Assert.False(subscriber.IsAlive);
        }

        [Fact]
        public void UnregisterServerReleasesTheServerSoConnectFindsNone()
        {
            Release();
            AccessorConnector.UnregisterServer();
            registered = false;
            using (IAccessor none = AccessorConnector.Connect())
            {
                // With no server registered, the connected accessor returns null from OpenSession.
                Assert.Null(none.OpenSession(client, "tests"));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private WeakReference Subscribe()
        {
            EventClient events = new EventClient();
            session.Subscribe(100, events);
            return new WeakReference(events);
        }

        /// <summary>
        /// The second collection reclaims objects released by the finalizers that run in between.
        /// </summary>
        private static void Collect()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
    }
}
