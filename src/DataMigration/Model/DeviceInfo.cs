/*
 * Wraps a CoreDevice as a bindable item exposing its name, its remote address and a selection flag
 * for the view.
 */
using GalaSoft.MvvmLight;
using MigrationTool.Transfer.Core;

namespace DataMigration.Model
{
    public class DeviceInfo : ObservableObject
    {
        private CoreDevice m_Device;
        private bool _selected;

        public DeviceInfo(CoreDevice device)
        {
            Device = device;
        }

        public CoreDevice Device
        {
            get { return m_Device; }
            // Replacing the device also notifies Name, because Name is read from the device and
            // has no setter of its own.
            set
            {
                m_Device = value;
                RaisePropertyChanged("Name");
                RaisePropertyChanged("Device");
            }
        }

        public string Name
        {
            get
            {
                return m_Device.Name;
            }
        }

        public bool Selected
        {
            get { return _selected; }
            set
            {
                // Notifies only on an actual change, so assigning the same value raises nothing.
                if (_selected != value)
                {
                    _selected = value;
                    RaisePropertyChanged("Selected");
                }
            }
        }

        public string IP
        {
            get
            {
                // Yields an empty string while no device is set.
                if (Device != null)
                {
                    return Device.RemoteAddress;
                }
                return "";
            }
        }
    }
}
