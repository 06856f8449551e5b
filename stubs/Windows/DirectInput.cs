// Stand-in for Microsoft.DirectX.DirectInput (Managed DirectX): a game controller, "Stand-in joystick",
// attached while joystick.txt exists in the working folder, and a second, "Stand-in joystick 2", while
// joystick2.txt does. Each poll reads the device's file: line 1 "X Y" in the raw range 0..65535, line 2
// (optional) the numbers of the pressed buttons. As in DirectInput, a device is acquired only once its
// data format is set, and its format is not changed while it is acquired.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.DirectX.DirectInput
{
    public enum DeviceClass
    {
        GameControl
    }

    public enum EnumDevicesFlags
    {
        AttachedOnly
    }

    public enum DeviceDataFormat
    {
        Joystick
    }

    public enum ParameterHow
    {
        ById
    }

    public class InputException : Exception
    {
    }

    public class NotAcquiredException : InputException
    {
    }

    public class InputLostException : InputException
    {
    }

    /// <summary>
    /// These GUIDs are built locally and differ from DirectInput's own object-type GUIDs, so they
    /// match only the objects this stub reports.
    /// </summary>
    public static class ObjectTypeGuid
    {
        public static readonly Guid XAxis = Make(1);
        public static readonly Guid YAxis = Make(2);
        public static readonly Guid ZAxis = Make(3);
        public static readonly Guid RxAxis = Make(4);
        public static readonly Guid RyAxis = Make(5);
        public static readonly Guid RzAxis = Make(6);
        public static readonly Guid Slider = Make(7);
        public static readonly Guid PointOfView = Make(8);

        private static Guid Make(int n)
        {
            return new Guid(n, 0x5354, 0x414e, new byte[] { 0x44, 0x2d, 0x49, 0x4e, 0x50, 0x55, 0x54, 0x00 });
        }
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; internal set; }
        public string InstanceName { get; internal set; }
    }

    public static class Manager
    {
        /// <summary>
        /// Both arguments are ignored here, and every joystick file that exists is listed as an
        /// attached game controller.
        /// </summary>
        public static List<DeviceInstance> GetDevices(DeviceClass deviceClass, EnumDevicesFlags flags)
        {
            List<DeviceInstance> devices = new List<DeviceInstance>();
            for (int i = 0; i < Device.FileNames.Length; i++)
            {
                if (File.Exists(Device.FileNames[i]))
                {
                    devices.Add(new DeviceInstance { InstanceGuid = Device.StandInGuid(i), InstanceName = Device.StandInNames[i] });
                }
            }
            return devices;
        }
    }

    public struct InputRange
    {
        public int Min;
        public int Max;

        public InputRange(int min, int max)
        {
            this.Min = min;
            this.Max = max;
        }
    }

    public class DeviceObjectInstance
    {
        public int ObjectId { get; internal set; }
        public Guid ObjectType { get; internal set; }
    }

    public class DeviceProperties
    {
        internal readonly Dictionary<int, InputRange> Ranges = new Dictionary<int, InputRange>();

        /// <summary>
        /// how is ignored here, so objectId is always taken as an object id, as ById asks.
        /// </summary>
        public void SetRange(ParameterHow how, int objectId, InputRange range)
        {
            this.Ranges[objectId] = range;
        }
    }

    public class JoystickState
    {
        private readonly byte[] buttons;

        internal JoystickState(int x, int y, byte[] buttons)
        {
            this.X = x;
            this.Y = y;
            this.buttons = buttons;
        }

        public int X { get; private set; }
        public int Y { get; private set; }
        /// <summary>
        /// Z and the rotation axes are never set and stay 0, sliders always read zero and every
        /// point-of-view reads -1, whatever a real device reports.
        /// </summary>
        public int Z { get; private set; }
        public int Rx { get; private set; }
        public int Ry { get; private set; }
        public int Rz { get; private set; }

        public int[] GetSlider()
        {
            return new int[2];
        }

        public int[] GetPointOfView()
        {
            return new int[] { -1, -1, -1, -1 };
        }

        public byte[] GetButtons()
        {
            return (byte[])this.buttons.Clone();
        }
    }

    public class Device
    {
        internal static readonly string[] FileNames = { "joystick.txt", "joystick2.txt" };
        internal static readonly string[] StandInNames = { "Stand-in joystick", "Stand-in joystick 2" };
        private const int XId = 0x0001;
        private const int YId = 0x0102;
        private const int ButtonCount = 32;

        private readonly int number;
        private bool formatSet;
        private bool acquired;
        private int rawX = 32768;
        private int rawY = 32768;
        private byte[] buttons = new byte[ButtonCount];

        public Device(Guid instance)
        {
            this.number = instance.ToByteArray()[15];
            this.Properties = new DeviceProperties();
            this.Objects = new List<DeviceObjectInstance>();
            this.Objects.Add(new DeviceObjectInstance { ObjectId = XId, ObjectType = ObjectTypeGuid.XAxis });
            this.Objects.Add(new DeviceObjectInstance { ObjectId = YId, ObjectType = ObjectTypeGuid.YAxis });
            for (int i = 0; i < ButtonCount; i++)
            {
                this.Objects.Add(new DeviceObjectInstance { ObjectId = 0x0204 + (i << 8) });
            }
        }

        public List<DeviceObjectInstance> Objects { get; private set; }

        public DeviceProperties Properties { get; private set; }

        /// <summary>
        /// DirectInput throws NotAcquiredException when the state of an unacquired device is read,
        /// but this getter never checks and returns the last reading.
        /// </summary>
        public JoystickState CurrentJoystickState
        {
            get
            {
                return new JoystickState(this.Scale(XId, this.rawX), this.Scale(YId, this.rawY), this.buttons);
            }
        }

        public void SetDataFormat(DeviceDataFormat format)
        {
            if (this.acquired)
            {
                throw new InputException();
            }
            this.formatSet = true;
        }

        public void Acquire()
        {
            if (!this.formatSet)
            {
                throw new InputException();
            }
            this.Read();
            this.acquired = true;
        }

        public void Unacquire()
        {
            this.acquired = false;
        }

        public void Poll()
        {
            if (!this.acquired)
            {
                throw new NotAcquiredException();
            }
            this.Read();
        }

        public override string ToString()
        {
            return StandInNames[this.number];
        }

        internal static Guid StandInGuid(int number)
        {
            return new Guid(0x5354414e, 0x442d, 0x494e, new byte[] { 0x4a, 0x4f, 0x59, 0x53, 0x54, 0x49, 0x4b, (byte)number });
        }

        // The file gone is the device unplugged; a line being rewritten (fewer than two numbers) keeps the last reading.
        private void Read()
        {
            if (!File.Exists(FileNames[this.number]))
            {
                this.acquired = false;
                throw new InputLostException();
            }
            string[] lines = File.ReadAllLines(FileNames[this.number]);
            string[] xy = lines.Length > 0 ? lines[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries) : new string[0];
            if (xy.Length < 2)
            {
                return;
            }
            this.rawX = int.Parse(xy[0]);
            this.rawY = int.Parse(xy[1]);
            this.buttons = new byte[ButtonCount];
            if (lines.Length > 1)
            {
                foreach (string button in lines[1].Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                {
                    this.buttons[int.Parse(button)] = 0x80;
                }
            }
        }

        private int Scale(int objectId, int raw)
        {
            InputRange range;
            if (!this.Properties.Ranges.TryGetValue(objectId, out range))
            {
                return raw;
            }
            return range.Min + (int)Math.Round((double)raw * (range.Max - range.Min) / 65535);
        }
    }
}
