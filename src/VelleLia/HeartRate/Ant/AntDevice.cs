/*
 * Finds ANT+ heart-rate sensors and streams their readings into the heart-rate pipeline. A single
 * persistent HeartRateDisplay opens a background scan channel and turns each new heart-rate
 * broadcast into an AntDevice entry in scanResult. When auto-connect is on, it closes the scan and
 * opens a dedicated receive channel to that sensor. Readings from that channel are stored in
 * heartRate and forwarded to HeartRateSourceManager. StartScan must run first, because it creates
 * scanResult and the channel whose callback fills it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using ANT_Managed_Library;
using UnityEngine;
using VelleLia.HeartRate;

namespace VelleLia.HeartRate.Ant
{
    /// <summary>
    /// Describes one discovered sensor; ReceivedBackgroundScanData fills every field, and
    /// ConnectToDevice passes them to the channel it opens.
    /// </summary>
    [Serializable]
    public class AntDevice
    {
        public string name;
        public byte deviceType;
        public byte transType;
        public int period;
        public int deviceNumber;
        public int radiofreq;
    }

    public class TrainerCapabilities
    {
        public int maximumResistance;
        public bool basicResistanceNodeSupport;
        public bool targetPowerModeSupport;
        public bool simulationModeSupport;
    }

    public class CommandStatus
    {
        public int lastReceivedCommandId;
        public int status;
        public int lastReceivedSequenceNumber;
        public byte byte_4;
        public byte byte_5;
        public byte byte_6;
        public byte byte_7;
    }

    public class UserConfiguration
    {
        public float bicycleWeight;
        public float userWeight;
    }

    public class HeartRateDisplay : MonoBehaviour
    {
        public bool connected;
        public List<AntDevice> scanResult;
        public float heartRate;
        private AntChannel backgroundScanChannel;
        private AntChannel deviceChannel;

        public bool autoStartScan = true;
        public bool autoConnectToFirstSensorFound = true;

        public static HeartRateDisplay Instance { get; private set; }

        /// <summary>
        /// Keeps one instance across scene loads: a later copy destroys its own GameObject and
        /// returns before it can replace Instance.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void Start()
        {
            if (autoStartScan)
            {
                StartScan();
            }
        }

        public void StartScan()
        {
            Debug.Log("Looking for ANT + HeartRate sensor");
            AntManager.Instance.Init(0);
            // Each call starts with an empty list, so sensors found by an earlier scan can be
            // reported and connected again.
            scanResult = new List<AntDevice>();
            backgroundScanChannel = AntManager.Instance.OpenBackgroundScanChannel(0, 0);
            // The list is created before the handler is attached because the handler reads it on
            // every scan message.
            backgroundScanChannel.onReceiveData += ReceivedBackgroundScanData;
        }

        private void ReceivedBackgroundScanData(byte[] data)
        {
            byte deviceTypeId = data[12];

            if (deviceTypeId == 120)
            {
                // The device number is little-endian across bytes 10 and 11, e.g. 0x34 and 0x12
                // give 0x1234 = 4660, so it always fits the ushort cast used when connecting.
                int deviceNumber = data[10] | (data[11] << 8);
                byte transmissionType = data[13];

                // A sensor counts as already known only when both device number and transmission
                // type match, so repeated broadcasts from it add nothing.
                foreach (AntDevice knownDevice in scanResult)
                {
                    if (knownDevice.deviceNumber == deviceNumber && knownDevice.transType == transmissionType)
                    {
                        return;
                    }
                }

                Debug.Log("Heart rate sensor found " + deviceNumber);

                AntDevice newDevice = new AntDevice();
                newDevice.deviceType = deviceTypeId;
                newDevice.deviceNumber = deviceNumber;
                newDevice.transType = transmissionType;
                // Period and frequency are fixed values here and are copied into the channel
                // configuration in ConnectToDevice.
                newDevice.period = 8070;
                newDevice.radiofreq = 57;
                newDevice.name = "heartrate(" + newDevice.deviceNumber + ")";

                scanResult.Add(newDevice);

                // Each newly listed sensor triggers ConnectToDevice, which also closes the
                // background scan.
                if (autoConnectToFirstSensorFound)
                {
                    ConnectToDevice(newDevice);
                }
            }
        }

        private void ConnectToDevice(AntDevice device)
        {
            // The scan channel is closed before a free channel ID is requested for the sensor.
            AntManager.Instance.CloseBackgroundScanChannel();

            byte freeChannelID = AntManager.Instance.GetFreeChannelID(0);

            deviceChannel = AntManager.Instance.OpenChannel(
                ANT_Managed_Library.ANT_ReferenceLibrary.ChannelType.BASE_Slave_Receive_0x00,
                freeChannelID,
                (ushort)device.deviceNumber,
                device.deviceType,
                device.transType,
                (byte)device.radiofreq,
                (ushort)device.period,
                false,
                0
            );

            // Marked connected as soon as the channel is opened, not when the first reading
            // arrives.
            connected = true;
            deviceChannel.onReceiveData += Data;
            deviceChannel.onChannelResponse += ChannelResponse;
            deviceChannel.hideRXFAIL = true;
        }

        public void Data(byte[] data)
        {
            // Byte 7 is used as beats per minute without scaling, so values range from 0 to 255.
            heartRate = data[7];

            // Without a source manager, the reading is kept only in heartRate.
            HeartRateSourceManager.Instance?.ReportHeartRate(heartRate);
        }

        private void ChannelResponse(ANT_Response response)
        {
        }
    }
}
