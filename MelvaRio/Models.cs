/*
 * Status holds one snapshot of battery and device readings that is serialized across a local named
 * pipe. Get builds a channel on that pipe, calls GetStatus once and closes it. It returns the
 * received Status, or null after any exception, which it logs to the Windows event log.
 * IStatusContract defines the single operation the pipe service must expose.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace MelvaRio
{
    /// <summary>
    /// Unknown is -1 so that it stays apart from the vendor values starting at 0, and it is what
    /// Status.BatteryType holds until it is set.
    /// </summary>
    public enum BatteryType
    {
        Unknown = -1,
        Mobius = 0,
        TelteLio = 1,
        TrippLite = 2,
        RenneDorVar = 3,
    };

    /// <summary>
    /// Only members marked DataMember are carried over the pipe.
    /// </summary>
    [DataContract]
    public class Status
    {
        [DataMember]
        public int ChargeLevel { get; set; }

        [DataMember]
        public DateTime DateTimeStamp { get; set; }

        [DataMember]
        public bool UsbConnected { get; set; }

        [DataMember]
        public bool FlashBeacon { get; set; }

        [DataMember]
        public int CountDownTimer { get; set; }
        [DataMember]
        public bool Charging { get; set; }

        /// <summary>
        /// A Status created in code starts with empty strings here instead of null.
        /// </summary>
        [DataMember] public string RemainingTime { get; set; } = string.Empty;
        [DataMember] public string RawData { get; set; } = string.Empty;

        [DataMember]
        public double BatteryTemperature { get; set; }

        [DataMember]
        public double OutLoadCurrent { get; set; }

        [DataMember]
        public double OutVoltage { get; set; }

        [DataMember]
        public double BatteryVoltage { get; set; }

        [DataMember]
        public string ModelNumber { get; set; } = "";

        [DataMember]
        public string FirmwareVersion { get; set; } = "";

        [DataMember]
        public string SerialNumber { get; set; } = "";

        [DataMember]
        public string WorkStation { get; set; } = string.Empty;

        [DataMember]
        public string IPAddress { get; set; } = "0.0.0.0";

        [DataMember]
        public string APMAC { get; set; } = "00-00-00-00-00-00";

        [DataMember]
        public BatteryType BatteryType { get; set; } = BatteryType.Unknown;

        /// <summary>
        /// Callers must check for null, because any failure while creating the channel, calling it
        /// or closing it ends in the catch with retVal still null.
        /// </summary>
        public static Status Get()
        {
            Status retVal = null;
            IStatusContract channel = null;

            try
            {
                const string addressRef = @"net.pipe://localhost/alnevexmedical/IPCTest";

                // The message and buffer limits are raised to Int32.MaxValue so a large reply does
                // not fault on size, and SendTimeout caps each call at 5 seconds.
                NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
                {
                    MaxReceivedMessageSize = Int32.MaxValue,
                    MaxBufferSize = Int32.MaxValue,
                    SendTimeout = TimeSpan.FromSeconds(5)
                };
                EndpointAddress address = new EndpointAddress(addressRef);
                channel = ChannelFactory<IStatusContract>.CreateChannel(binding, address);
                retVal = channel.GetStatus();
                ((ICommunicationObject)channel).Close();
            }
            catch (Exception eX)
            {
                System.Diagnostics.EventLog.WriteEntry("ZalraRiaMonitor", string.Format("{0} \n {1}", eX.Message, eX.StackTrace));
            }
            finally
            {
                if (channel != null)
                {
                    // A channel that did not close above is aborted, so none stays open.
                    ((ICommunicationObject)channel).Abort();
                    channel = null;
                }
            }

            return retVal;
        }
    }


    /// <summary>
    /// The service side must use the same contract namespace, or the operation will not match.
    /// </summary>
    [ServiceContract(Namespace = "https://alnevexmedical.com")]
    public interface IStatusContract
    {
        [OperationContract]
        Status GetStatus();
    }
}
