// Stand-in for the ANT+ USB stick and its managed driver library: channels that hear the
// broadcasts of simulated sensors, and a radio (Broadcast) through which the host plays a sensor.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ANT_Managed_Library
{
    public static class ANT_ReferenceLibrary
    {
        public enum ChannelType : byte
        {
            BASE_Slave_Receive_0x00 = 0x00
        }
    }

    /// <summary>A response of the stick to a channel command.</summary>
    public class ANT_Response
    {
    }
}

/// <summary>
/// One channel of the stick. A background scan channel hears every broadcast with the sender's
/// channel ID appended; a paired channel hears only its own device's 8-byte pages.
/// </summary>
public class AntChannel
{
    internal byte number;
    internal bool backgroundScan;
    internal ushort deviceNumber;
    internal byte deviceType;
    internal byte transType;
    internal bool open = true;

    public event Action<byte[]> onReceiveData;

    public event Action<ANT_Managed_Library.ANT_Response> onChannelResponse;

    public bool hideRXFAIL;

    internal void Receive(byte[] data)
    {
        onReceiveData?.Invoke(data);
    }
}

public class AntManager
{
    private static AntManager instance;
    private readonly List<AntChannel> channels = new List<AntChannel>();

    public static AntManager Instance => instance ??= new AntManager();

    /// <summary>Starts the stick afresh: every channel that was open is closed.</summary>
    public void Init(byte usbIndex)
    {
        channels.ForEach(c => c.open = false);
        channels.Clear();
    }

    public AntChannel OpenBackgroundScanChannel(byte usbIndex, byte channelNumber)
    {
        return Open(new AntChannel { number = channelNumber, backgroundScan = true });
    }

    public void CloseBackgroundScanChannel()
    {
        foreach (AntChannel channel in channels.Where(c => c.backgroundScan).ToList())
        {
            channel.open = false;
            channels.Remove(channel);
        }
    }

    /// <summary>The lowest channel number that no open channel uses.</summary>
    public byte GetFreeChannelID(byte usbIndex)
    {
        byte number = 0;
        while (channels.Any(c => c.number == number))
        {
            number++;
        }

        return number;
    }

    public AntChannel OpenChannel(ANT_Managed_Library.ANT_ReferenceLibrary.ChannelType channelType, byte userChannel, ushort deviceNum, byte deviceType, byte transType, byte radioFreq, ushort channelPeriod, bool pairing, byte usbIndex)
    {
        return Open(new AntChannel { number = userChannel, deviceNumber = deviceNum, deviceType = deviceType, transType = transType });
    }

    /// <summary>
    /// One broadcast of an 8-byte page by a sensor, delivered at once to every open channel that
    /// hears it.
    /// </summary>
    public void Broadcast(ushort deviceNumber, byte deviceType, byte transType, byte[] payload)
    {
        foreach (AntChannel channel in channels.ToList())
        {
            if (!channel.open)
            {
                continue;
            }

            if (channel.backgroundScan)
            {
                byte[] message = new byte[14];
                message[0] = channel.number;
                Array.Copy(payload, 0, message, 1, 8);
                message[9] = 0x80;
                message[10] = (byte)(deviceNumber & 0xFF);
                message[11] = (byte)(deviceNumber >> 8);
                message[12] = deviceType;
                message[13] = transType;
                channel.Receive(message);
            }
            else if (channel.deviceNumber == deviceNumber && channel.deviceType == deviceType && channel.transType == transType)
            {
                channel.Receive((byte[])payload.Clone());
            }
        }
    }

    private AntChannel Open(AntChannel channel)
    {
        channels.Add(channel);
        return channel;
    }
}
