// Stand-in for the broker's client library and its message contract, which can't be had:
// BrokerRequestAgent, ContractRequest, ContractConstants, MessageQueueRequest, Substitution,
// Serializer, with only the members that src/Program.cs calls. The broker itself is a host program
// that doesn't run here; BrokerRequestAgent writes each queued message as a file in the folder that
// the setting MESSAGE_QUEUE_DIR names, where the broker would hand it on for display.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Lenovo.Modern.CoreTypes.Contracts;
using Lenovo.Modern.CoreTypes.Contracts.Messaging.v2;
using Lenovo.Modern.CoreTypes.Contracts.Messaging.v2.Events;
using Lenovo.Modern.CoreTypes.Models.Components.Basic;
using Lenovo.Modern.ImController.ImClient.Models;

namespace Lenovo.Modern.CoreTypes.Contracts
{
    public class ContractRequest
    {
        public ContractRequest(string contractName, string commandName, string payload)
        {
            ContractName = contractName;
            CommandName = commandName;
            Payload = payload;
        }

        public string ContractName { get; }
        public string CommandName { get; }
        public string Payload { get; }
    }
}

namespace Lenovo.Modern.CoreTypes.Contracts.Messaging.v2
{
    public static class ContractConstants
    {
        public static class Get
        {
            public const string ContractName = "Messaging.v2";
            public const string CommandNameQueueMessageAction = "Queue-MessageAction";
        }
    }
}

namespace Lenovo.Modern.CoreTypes.Contracts.Messaging.v2.Commands
{
    public class MessageQueueRequest
    {
        public string Id { get; set; }
        public string AssociatedApp { get; set; }
        public string RequestingComponent { get; set; }
        public Substitution[] Resources { get; set; }
    }
}

namespace Lenovo.Modern.CoreTypes.Models.Components.Basic
{
    public class Substitution
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}

namespace Lenovo.Modern.CoreTypes.Contracts.Messaging.v2.Events
{
    /// <summary>Receives the events that the broker sends while it serves a request.</summary>
    public delegate void ContractEventHandler(string eventPayload);
}

namespace Lenovo.Modern.ImController.ImClient.Models
{
    /// <summary>The broker's answer to a request; the program reads nothing of it.</summary>
    public class BrokerResponse
    {
    }
}

namespace Lenovo.Modern.Utilities.Services
{
    public static class Serializer
    {
        public static string Serialize(object value)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}

namespace Lenovo.Modern.ImController.ImClient.Services
{
    public class BrokerRequestAgent
    {
        /// <summary>
        /// Serves the message contract's queue command: writes the contract name, the command name and
        /// the payload, a line each, as a new file in MESSAGE_QUEUE_DIR. Unset, the broker is not running.
        /// </summary>
        public async Task<BrokerResponse> MakeRequestAsync(ContractRequest request, ContractEventHandler eventHandler, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            string queueDir = Environment.GetEnvironmentVariable("MESSAGE_QUEUE_DIR");
            if (string.IsNullOrEmpty(queueDir))
            {
                throw new IOException("Cannot connect to the broker");
            }
            if (request.ContractName != ContractConstants.Get.ContractName || request.CommandName != ContractConstants.Get.CommandNameQueueMessageAction)
            {
                throw new InvalidOperationException("Unknown contract or command: " + request.ContractName + " " + request.CommandName);
            }

            Directory.CreateDirectory(queueDir);
            string fileName = Path.Combine(queueDir, DateTime.UtcNow.Ticks + "-" + Guid.NewGuid().ToString("N") + ".txt");
            using (StreamWriter writer = new StreamWriter(new FileStream(fileName, FileMode.CreateNew)))
            {
                await writer.WriteAsync(request.ContractName + "\n" + request.CommandName + "\n" + request.Payload);
            }
            return new BrokerResponse();
        }
    }
}
