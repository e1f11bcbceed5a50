// Stand-in for the Managed DirectX capture device, which no package serves. It holds only the
// members that the client calls. Each file named in DIRECTSOUND_CAPTURE (paths joined by the
// platform's path separator) is a capture device whose sound is the file's bytes, played in a
// loop at the format's rate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Microsoft.DirectX.DirectSound
{
    public class DeviceInformation
    {
        public string Description;
        public Guid DriverGuid;
    }

    public class CaptureDevicesCollection : IEnumerable
    {
        internal static readonly Dictionary<Guid, string> Files = new Dictionary<Guid, string>();
        private readonly List<DeviceInformation> devices = new List<DeviceInformation>();

        public CaptureDevicesCollection()
        {
            string paths = Environment.GetEnvironmentVariable("DIRECTSOUND_CAPTURE");
            if (string.IsNullOrEmpty(paths))
            {
                return;
            }
            foreach (string path in paths.Split(Path.PathSeparator))
            {
                var device = new DeviceInformation { Description = Path.GetFileName(path), DriverGuid = Guid.NewGuid() };
                Files[device.DriverGuid] = path;
                devices.Add(device);
            }
        }

        public DeviceInformation this[int index]
        {
            get { return devices[index]; }
        }

        public IEnumerator GetEnumerator()
        {
            return devices.GetEnumerator();
        }
    }

    public class Capture
    {
        internal readonly string File;

        public Capture(Guid driverGuid)
        {
            File = CaptureDevicesCollection.Files[driverGuid];
        }
    }

    public enum WaveFormatTag
    {
        Pcm = 1
    }

    public enum LockFlag
    {
        None = 0
    }

    public struct WaveFormat
    {
        public short BitsPerSample;
        public short Channels;
        public short BlockAlign;
        public WaveFormatTag FormatTag;
        public int SamplesPerSecond;
        public int AverageBytesPerSecond;
    }

    public struct CaptureBufferDescription
    {
        public WaveFormat Format;
        public int BufferBytes;
    }

    public class CaptureBuffer
    {
        private readonly CaptureBufferDescription desc;
        private readonly byte[] buffer;
        private readonly Stream device;

        public CaptureBuffer(CaptureBufferDescription desc, Capture capture)
        {
            this.desc = desc;
            buffer = new byte[desc.BufferBytes];
            try
            {
                device = System.IO.File.OpenRead(capture.File);
            }
            catch (Exception e)
            {
                throw new ApplicationException(e.Message, e);
            }
        }

        /// <summary>
        /// Capture starts from the start of the device's file.
        /// </summary>
        public void Start(bool looping)
        {
            device.Position = 0;
        }

        /// <summary>
        /// Waits as long as the device takes to capture count bytes, puts them into the buffer at
        /// offset and writes that part of the buffer to stream.
        /// </summary>
        public void Read(int offset, Stream stream, int count, LockFlag flags)
        {
            Thread.Sleep((int)(count * 1000L / desc.Format.AverageBytesPerSecond));
            for (int done = 0; done < count; )
            {
                int n = device.Read(buffer, offset + done, count - done);
                if (n == 0)
                {
                    device.Position = 0;
                }
                done += n;
            }
            stream.Write(buffer, offset, count);
        }
    }
}
