// The example's client: the implementations that it hands to the server, each printing what it receives.
using System;
using System.Collections.Generic;

namespace Ixvera.IFace.Accessori.Example
{
    public abstract class Recorder : IDisposable
    {
        /// <summary>
        /// Holds every notification in the order it arrived, so the example can inspect afterwards
        /// what each implementation received.
        /// </summary>
        public readonly List<string> Received = new List<string>();

        protected void Note(string what)
        {
            Received.Add(what);
            // GetType().Name gives the concrete subclass, so a SessionClient prints "SessionClient
            // received Connected".
            Console.WriteLine(GetType().Name + " received " + what);
        }

        /// <summary>
        /// Releases nothing; it exists so that each recorder can be handed over as an IDisposable.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SessionClient : Recorder, ISessionClient
    {
        /// <summary>
        /// Holds the monitor from the most recent PrepareFor... call until Confirm takes it; a
        /// second PrepareFor call before Confirm replaces the first monitor.
        /// </summary>
        private IMonitor monitor;

        public void Connected()
        {
            Note("Connected");
        }

        public void PrepareForDisconnect(IMonitor disconnectMonitor)
        {
            Note("PrepareForDisconnect");
            monitor = disconnectMonitor;
        }

        public void PrepareForSynchronization(IMonitor synchronizeMonitor)
        {
            Note("PrepareForSynchronization");
            monitor = synchronizeMonitor;
        }

        // Confirms the monitor of the last PrepareFor... call: the client is ready.
        public void Confirm()
        {
            // Confirm needs a PrepareFor... call to have stored a monitor first, because it calls
            // Confirmed on it; the using block disposes that monitor once it has been confirmed.
            using (IMonitor confirmed = monitor)
            {
                // Cleared before confirming, so the monitor being disposed here is not kept, and
                // each stored monitor is confirmed at most once.
                monitor = null;
                confirmed.Confirmed();
            }
        }
    }

    public class EventClient : Recorder, IEventClient
    {
        public void EventNotify(IMessage eventMessage)
        {
            // The client takes ownership of the event message: it is disposed as soon as its
            // command id has been noted.
            using (eventMessage)
            {
                Note("Event " + eventMessage.GetCommandId());
            }
        }
    }

    public class MessageResult : Recorder, IMessageResult
    {
        public void ReplyReceived(IMessage reply)
        {
            // The reply is disposed after it has been described, so Describe must read every
            // parameter inside this block.
            using (reply)
            {
                Note("Reply " + Parameter.Describe(reply));
            }
        }

        public void MessageFailed()
        {
            Note("MessageFailed");
        }
    }

    public class Epc : Recorder, IEpc
    {
        public void ConnectSequenceComplete()
        {
            Note("ConnectSequenceComplete");
        }

        public void DisconnectSequenceComplete()
        {
            Note("DisconnectSequenceComplete");
        }

        public void ConnectionError()
        {
            Note("ConnectionError");
        }
    }

    // The parameters that the example's commands carry.
    public static class Parameter
    {
        /// <summary>
        /// Ids under which the example's commands set and read their parameters, shared by the
        /// sender in Program and by Describe.
        /// </summary>
        public const int Number = 1;
        public const int Flag = 2;
        public const int Text = 3;
        public const int Octets = 4;

        public static string Describe(IMessage message)
        {
            // The size comes back separately through the out argument; for the command built in
            // Program this prints "octets [1 2 255] of 3 bytes".
            Data octets = message.GetOctetStringParameter(Octets, out int size);
            return "command " + message.GetCommandId() + ": number " + message.GetNumericParameter(Number)
                + ", flag " + message.GetBoolParameter(Flag) + ", text '" + message.GetStringParameter(Text)
                + "', octets [" + string.Join(" ", octets) + "] of " + size + " bytes";
        }
    }
}
