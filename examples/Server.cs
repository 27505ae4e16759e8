// The example's server: the implementations that AccessorConnector.RegisterServer hands to the clients.
using System;
using System.Collections.Generic;

namespace Ixvera.IFace.Accessori.Example
{
    /// <summary>
    /// Keeps every Session it opens in Sessions, in call order. It never removes any, and Dispose
    /// does nothing, so the tests can read server-side state through Sessions after the client
    /// closes.
    /// </summary>
    public class Accessor : IAccessor
    {
        public readonly List<Session> Sessions = new List<Session>();

        /// <summary>
        /// Each call makes a new Session, even for a client name already used, so two calls with
        /// "tests" leave two entries in Sessions.
        /// </summary>
        public ISession OpenSession(ISessionClient client, string clientName)
        {
            Session session = new Session(client, clientName);
            Sessions.Add(session);
            return session;
        }

        public void Dispose()
        {
        }
    }

    public class Session : ISession
    {
        public readonly string ClientName;
        public int DeviceId;
        public string DeviceAddress;
        public readonly Dictionary<PortType, Port> Ports = new Dictionary<PortType, Port>();
        /// <summary>
        /// A list of pairs rather than a dictionary, so the same event id or client can be added
        /// more than once and each entry is notified in the order it was added.
        /// </summary>
        private readonly List<KeyValuePair<int, IEventClient>> subscribers = new List<KeyValuePair<int, IEventClient>>();
        /// <summary>
        /// Close sets this to null, so a second Close skips the dispose.
        /// </summary>
        private ISessionClient client;
        /// <summary>
        /// Owned here: SetEpc disposes the previous instance before storing the next one.
        /// </summary>
        private IEpc epc;

        public Session(ISessionClient client, string clientName)
        {
            this.client = client;
            ClientName = clientName;
        }

        /// <summary>
        /// The id and address are stored before the check, so an empty address is still recorded.
        /// For example, (17, "") stores "" and reports ConnectionError to the epc, if one is set.
        /// </summary>
        public void ConnectServiceControl(int deviceId, string deviceIp)
        {
            DeviceId = deviceId;
            DeviceAddress = deviceIp;
            if (string.IsNullOrEmpty(deviceIp))
            {
                epc?.ConnectionError();
            }
        }

        /// <summary>
        /// Only the address is cleared; DeviceId keeps its last value.
        /// </summary>
        public void DisconnectServiceControl()
        {
            DeviceAddress = null;
        }

        /// <summary>
        /// A port already open for this type is dropped from the table, but its Open flag stays
        /// true.
        /// </summary>
        public void OpenPort(PortType type)
        {
            Ports[type] = new Port(this);
        }

        /// <summary>
        /// Setting Open to false makes sends fail on a Port the client still holds after closing. A
        /// type that was never opened is ignored.
        /// </summary>
        public void ClosePort(PortType type)
        {
            if (Ports.Remove(type, out Port port))
            {
                port.Open = false;
            }
        }

        /// <summary>
        /// Nothing else happens until the client confirms the monitor. Then Connected runs, then
        /// ConnectSequenceComplete. The epc is read at confirm time, so an epc set after this call
        /// is the one told.
        /// </summary>
        public void EngineConnectionAvailable()
        {
            client.PrepareForSynchronization(new SequenceMonitor(() =>
            {
                client.Connected();
                epc?.ConnectSequenceComplete();
            }));
        }

        public void SetEpc(IEpc epc)
        {
            this.epc?.Dispose();
            this.epc = epc;
        }

        public void ResetEpc()
        {
            SetEpc(null);
        }

        /// <summary>
        /// Same handshake as the connect sequence, but on confirm only the epc is told.
        /// </summary>
        public void DisconnectSequenceStarting()
        {
            client.PrepareForDisconnect(new SequenceMonitor(() => epc?.DisconnectSequenceComplete()));
        }

        /// <summary>
        /// Returns null for a type that was never opened or has been closed.
        /// </summary>
        public IPort GetPort(PortType type)
        {
            return Ports.TryGetValue(type, out Port port) ? port : null;
        }

        public void Subscribe(int eventId, IEventClient client)
        {
            subscribers.Add(new KeyValuePair<int, IEventClient>(eventId, client));
        }

        /// <summary>
        /// Disposes every event client for every event id, then empties the list. No single
        /// subscription can be removed.
        /// </summary>
        public void Unsubscribe()
        {
            subscribers.ForEach(subscriber => subscriber.Value.Dispose());
            subscribers.Clear();
        }

        /// <summary>
        /// Order: subscribers, then epc, then client. The Session stays in Accessor.Sessions.
        /// </summary>
        public void Close()
        {
            Unsubscribe();
            ResetEpc();
            client?.Dispose();
            client = null;
        }

        /// <summary>
        /// Each subscriber gets a new Message with its subscribed event id as the command id and no
        /// parameters. Subscribe(100, c) makes c receive a Message(100).
        /// </summary>
        internal void Notify()
        {
            subscribers.ForEach(subscriber => subscriber.Value.EventNotify(new Message(subscriber.Key)));
        }

        /// <summary>
        /// Cleanup happens in Close; Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Port : IPort
    {
        public bool Open = true;
        private readonly Session session;

        public Port(Session session)
        {
            this.session = session;
        }

        /// <summary>
        /// Uses the command id only, so it also works on a closed port.
        /// </summary>
        public IMessage CreateCommand(int commandId)
        {
            return new Message(commandId);
        }

        // Takes the commands that CreateCommand made.
        public void SendMessage(IMessage message, IMessageResult result)
        {
            // Open: the caller gets a copy of the command as its reply, then all subscribers are
            // notified. Closed: MessageFailed and no events. Either way the result is disposed.
            // The cast throws InvalidCastException for an IMessage that is not a Message.
            if (Open)
            {
                result?.ReplyReceived(new Message((Message)message));
                session.Notify();
            }
            else
            {
                result?.MessageFailed();
            }
            result?.Dispose();
        }

        public void Dispose()
        {
        }
    }

    public class Message : IMessage
    {
        private readonly int commandId;
        /// <summary>
        /// The size is stored as given and never checked against the value.
        /// </summary>
        private readonly Dictionary<int, (int Size, object Value)> parameters;

        public Message(int commandId)
        {
            this.commandId = commandId;
            parameters = new Dictionary<int, (int Size, object Value)>();
        }

        // A reply of the same command id and parameters.
        public Message(Message command)
        {
            commandId = command.commandId;
            // Copies the dictionary, so setting parameters on the reply leaves the command
            // unchanged. Reference values such as Data are shared between the two.
            parameters = new Dictionary<int, (int Size, object Value)>(command.parameters);
        }

        public int GetCommandId()
        {
            return commandId;
        }

        public int GetNumericParameter(int parameterId)
        {
            return Get<int>(parameterId);
        }

        public bool GetBoolParameter(int parameterId)
        {
            return Get<bool>(parameterId);
        }

        public string GetStringParameter(int parameterId)
        {
            return Get<string>(parameterId);
        }

        /// <summary>
        /// The size is 0 when the id is absent. The value is null when the id is absent or holds no
        /// Data.
        /// </summary>
        public Data GetOctetStringParameter(int parameterId, out int parameterSize)
        {
            parameterSize = parameters.TryGetValue(parameterId, out var parameter) ? parameter.Size : 0;
            return Get<Data>(parameterId);
        }

        /// <summary>
        /// True when the id was never set or was set to null, as with SetStringParameter(id, null).
        /// </summary>
        public bool IsNullParameter(int parameterId)
        {
            return !parameters.TryGetValue(parameterId, out var parameter) || parameter.Value == null;
        }

        public void SetNumericParameter(int parameterId, int parameterSize, int value)
        {
            parameters[parameterId] = (parameterSize, value);
        }

        public void SetBoolParameter(int parameterId, int parameterSize, bool value)
        {
            parameters[parameterId] = (parameterSize, value);
        }

        public void SetStringParameter(int parameterId, string value)
        {
            // Strings carry no size, so 0 is stored.
            parameters[parameterId] = (0, value);
        }

        public void SetOctetStringParameter(int parameterId, int parameterSize, Data value)
        {
            parameters[parameterId] = (parameterSize, value);
        }

        /// <summary>
        /// Returns default when the id is absent or holds another type. A missing numeric reads as
        /// 0, the same as a stored 0; IsNullParameter tells the two apart.
        /// </summary>
        private T Get<T>(int parameterId)
        {
            return parameters.TryGetValue(parameterId, out var parameter) && parameter.Value is T value ? value : default;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Each Confirmed call runs the callback again; nothing stops a second confirmation.
    /// </summary>
    public class SequenceMonitor : IMonitor
    {
        private readonly Action confirmed;

        public SequenceMonitor(Action confirmed)
        {
            this.confirmed = confirmed;
        }

        public void Confirmed()
        {
            confirmed();
        }

        public void Dispose()
        {
        }
    }
}
