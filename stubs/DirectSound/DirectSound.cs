// Stand-in for the Managed DirectX capture device, which no package serves. It holds only the
// members that the client calls. Each file named in DIRECTSOUND_CAPTURE (paths joined by the
// platform's path separator) is a capture device whose sound is the file's bytes, played in a
// loop at the format's rate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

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

    public class Capture : IDisposable
    {
        internal readonly string File;

        public Capture(Guid driverGuid)
        {
            File = CaptureDevicesCollection.Files[driverGuid];
        }

        public void Dispose()
        {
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

    public class CaptureBuffer : IDisposable
    {
        private readonly CaptureBufferDescription desc;
        private readonly byte[] buffer;
        private readonly Stream device;
        private Stopwatch clock;
        private long captured;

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
            captured = 0;
            clock = Stopwatch.StartNew();
        }

        /// <summary>
        /// Both positions are where capture has got to in the buffer.
        /// </summary>
        public void GetCurrentPosition(out int capturePosition, out int readPosition)
        {
            CatchUp();
            capturePosition = readPosition = (int)(captured % buffer.Length);
        }

        /// <summary>
        /// Writes count bytes of the buffer from offset to stream, as they are now, whether
        /// captured yet or not.
        /// </summary>
        public void Read(int offset, Stream stream, int count, LockFlag flags)
        {
            CatchUp();
            stream.Write(buffer, offset, count);
        }

        public void Dispose()
        {
            device.Dispose();
        }

        // Puts into the buffer, looping round it, the bytes that the device has captured since
        // Start at the format's rate.
        private void CatchUp()
        {
            long due = clock.ElapsedMilliseconds * desc.Format.AverageBytesPerSecond / 1000;
            while (captured < due)
            {
                int at = (int)(captured % buffer.Length);
                int n = device.Read(buffer, at, (int)Math.Min(due - captured, buffer.Length - at));
                if (n == 0)
                {
                    device.Position = 0;
                }
                captured += n;
            }
        }
    }
}
