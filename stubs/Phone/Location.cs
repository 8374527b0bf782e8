// Stand-in for the phone platform: the GPS (System.Device.Location). The device's position is
// fed by the host (and the tests); every started watcher reports it.
using System.Collections.Generic;
using System.Windows;

namespace System.Device.Location
{
    public enum GeoPositionAccuracy { Default, High }
    public enum GeoPositionStatus { Ready, Initializing, NoData, Disabled }

    public class GeoCoordinate
    {
        public GeoCoordinate(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public override string ToString() { return Latitude + ", " + Longitude; }
    }

    public class GeoPosition<T>
    {
        public GeoPosition(DateTimeOffset timestamp, T position) { Timestamp = timestamp; Location = position; }
        public DateTimeOffset Timestamp { get; private set; }
        public T Location { get; private set; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPositionChangedEventArgs(GeoPosition<T> position) { Position = position; }
        public GeoPosition<T> Position { get; private set; }
    }

    public class GeoPositionStatusChangedEventArgs : EventArgs
    {
        public GeoPositionStatusChangedEventArgs(GeoPositionStatus status) { Status = status; }
        public GeoPositionStatus Status { get; private set; }
    }

    public class GeoCoordinateWatcher
    {
        private static readonly List<GeoCoordinateWatcher> started = new List<GeoCoordinateWatcher>();
        private static GeoCoordinate devicePosition;

        /// <summary>
        /// The accuracy is ignored in this stub.
        /// </summary>
        public GeoCoordinateWatcher(GeoPositionAccuracy desiredAccuracy) { }

        /// <summary>
        /// Ignored: every change of DevicePosition reports, however small. The platform holds back
        /// moves shorter than this threshold.
        /// </summary>
        public double MovementThreshold { get; set; }
        public GeoPositionStatus Status { get; private set; } = GeoPositionStatus.Disabled;
        public event EventHandler<GeoPositionStatusChangedEventArgs> StatusChanged;
        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;

        // Where the device is; null before it has a fix. Setting it reports to started watchers.
        public static GeoCoordinate DevicePosition
        {
            get { return devicePosition; }
            set
            {
                devicePosition = value;
                foreach (GeoCoordinateWatcher w in started.ToArray()) w.Report();
            }
        }

        // Watchers of an app that was closed report no more.
        internal static void StopAll()
        {
            started.Clear();
        }

        public void Start()
        {
            if (started.Contains(this)) return;
            started.Add(this);
            SetStatus(GeoPositionStatus.Initializing);
            // The first fix comes a moment after the start, unless the watcher is stopped first.
            Deployment.Current.Dispatcher.BeginInvoke(() => { if (started.Contains(this)) Report(); });
        }

        public void Stop()
        {
            started.Remove(this);
            SetStatus(GeoPositionStatus.Disabled);
        }

        private void Report()
        {
            if (devicePosition == null) return;
            SetStatus(GeoPositionStatus.Ready);
            GeoCoordinate at = new GeoCoordinate(devicePosition.Latitude, devicePosition.Longitude);
            PositionChanged?.Invoke(this, new GeoPositionChangedEventArgs<GeoCoordinate>(new GeoPosition<GeoCoordinate>(DateTimeOffset.Now, at)));
        }

        private void SetStatus(GeoPositionStatus status)
        {
            if (Status == status) return;
            Status = status;
            StatusChanged?.Invoke(this, new GeoPositionStatusChangedEventArgs(status));
        }
    }
}
